using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal.Controllers
{
    /// <summary>
    /// Calls the public method {method} of PortalBiz.{biz} or PortalBiz.DORVOLIO.{biz}, binding each
    /// parameter by name with MVC's model binder (query string, form fields or a JSON body).
    /// An ActionResult is answered as it is, a string as JSON text, anything else serialised to JSON;
    /// a method with ref or out parameters answers {"return": value, "&lt;name&gt;": value, ...}.
    /// </summary>
    public class BizController : Controller
    {
        [ValidateInput(false)] // the class views and templates post HTML markup
        public ActionResult Call(string biz, string method)
        {
            Type type = typeof(BizController).Assembly.GetType("PortalBiz." + biz)
                ?? typeof(BizController).Assembly.GetType("PortalBiz.DORVOLIO." + biz);
            MethodInfo[] candidates = type == null || !type.IsPublic ? new MethodInfo[0] :
                type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == method && !m.IsGenericMethodDefinition).ToArray();
            if (candidates.Length == 0) return HttpNotFound();

            MethodInfo target = Choose(candidates);
            ParameterInfo[] parameters = target.GetParameters();
            object[] args = parameters.Select(Bind).ToArray();
            // An instance comes from the constructor whose parameters are posted, bound by name as a method's are.
            ConstructorInfo constructor = target.IsStatic ? null : Choose(type.GetConstructors());
            object instance = constructor?.Invoke(constructor.GetParameters().Select(Bind).ToArray());
            object result = target.Invoke(instance, args);

            // A JsonMsg handed in is the answer of a void method; an instance method's answer carries the
            // message it wrote (that JsonMsg, or the instance's own), as ref and out values are carried.
            int jm = Array.FindIndex(parameters, p => p.ParameterType == typeof(JsonMsg));
            if (target.ReturnType == typeof(void) && jm >= 0) return (JsonMsg)args[jm];
            var all = new Dictionary<string, object> { { "return", result } };
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].ParameterType.IsByRef) all[parameters[i].Name] = args[i];
            object message = instance == null ? null : jm >= 0 ? args[jm] : type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(JsonMsg)).Select(f => f.GetValue(instance)).FirstOrDefault();
            if (message != null) all["jm"] = message;
            if (all.Count > 1) result = all;
            // A workbook or a stream (the Excel exports) is answered as its bytes.
            if (result is NPOI.SS.UserModel.IWorkbook) { var ms = new System.IO.MemoryStream(); ((NPOI.SS.UserModel.IWorkbook)result).Write(ms); result = ms; }
            if (result is System.IO.MemoryStream) return File(((System.IO.MemoryStream)result).ToArray(), "application/octet-stream");
            if (result is ActionResult) return (ActionResult)result;
            if (result is string) return Content((string)result, "application/json");
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>Among overloads, the one whose parameters are all present wins; ties go to the most parameters.</summary>
        private T Choose<T>(T[] candidates) where T : MethodBase => candidates
            .OrderByDescending(m => m.GetParameters().All(p => ValueProvider.ContainsPrefix(p.Name)))
            .ThenByDescending(m => m.GetParameters().Count(p => ValueProvider.ContainsPrefix(p.Name)))
            .ThenBy(m => m.GetParameters().Length)
            .First();

        private object Bind(ParameterInfo p)
        {
            Type t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
            // A field holding JSON text (a DataTable as an array of rows, a list, a dictionary) is read as JSON.
            string raw = t == typeof(string) ? null : ValueProvider.GetValue(p.Name)?.AttemptedValue;
            // A dictionary (or a list or dictionary of them) posted in a JSON body as an object, or a list as
            // an array, is read from that JSON; Key/Value pairs bind as before.
            var json = (HttpContext.Items[typeof(JsonBodyValueProviderFactory)] as JObject)?.GetValue(p.Name, StringComparison.OrdinalIgnoreCase);
            if (raw == null && HoldsDictionary(t) && json != null && json is JObject == typeof(System.Collections.IDictionary).IsAssignableFrom(t)) raw = json.ToString();
            if (raw != null && (raw.StartsWith("[") || raw.StartsWith("{"))) return JsonConvert.DeserializeObject(raw, t);
            var context = new ModelBindingContext
            {
                ModelName = p.Name,
                ValueProvider = ValueProvider,
                ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, t),
                FallbackToEmptyPrefix = false
            };
            object value = ModelBinders.Binders.GetBinder(t).BindModel(ControllerContext, context);
            if (value == null && p.IsOptional) return p.DefaultValue;
            if (value == null && (t.IsValueType || t == typeof(JsonMsg))) return Activator.CreateInstance(t);
            return value;
        }

        static bool HoldsDictionary(Type t) => typeof(System.Collections.IDictionary).IsAssignableFrom(t) || t.IsGenericType && t.GetGenericArguments().Any(HoldsDictionary);
    }

    /// <summary>
    /// A JSON body as name/value pairs, flattened as MVC's own JSON factory does ("a.b", "a[0]"), but with
    /// numbers and booleans as their invariant text, so that they bind to nullable numbers as form fields
    /// do, and with an empty list kept under its name, so that an object holding only it binds.
    /// </summary>
    public class JsonBodyValueProviderFactory : ValueProviderFactory
    {
        public override IValueProvider GetValueProvider(ControllerContext context)
        {
            var request = context.HttpContext.Request;
            if (request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return null;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            if (body.Trim() == "") return null;
            var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            JToken json = JToken.ReadFrom(reader);
            context.HttpContext.Items[typeof(JsonBodyValueProviderFactory)] = json;
            Add(values, "", json);
            return new DictionaryValueProvider<object>(values, CultureInfo.InvariantCulture);
        }

        static void Add(Dictionary<string, object> values, string prefix, JToken token)
        {
            if (token is JObject)
                foreach (var p in ((JObject)token).Properties()) Add(values, prefix == "" ? p.Name : prefix + "." + p.Name, p.Value);
            else if (token is JArray && token.HasValues)
                for (int i = 0; i < ((JArray)token).Count; i++) Add(values, prefix + "[" + i + "]", token[i]);
            else if (token is JArray) values[prefix] = new object[0];
            else values[prefix] = token.Type == JTokenType.Null ? null
                : Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
        }
    }
}
