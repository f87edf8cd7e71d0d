using System;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using Newtonsoft.Json;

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

            // Among overloads, the one whose parameters are all present wins; ties go to the most parameters.
            MethodInfo target = candidates
                .OrderByDescending(m => m.GetParameters().All(p => ValueProvider.ContainsPrefix(p.Name)))
                .ThenByDescending(m => m.GetParameters().Count(p => ValueProvider.ContainsPrefix(p.Name)))
                .ThenBy(m => m.GetParameters().Length)
                .First();

            ParameterInfo[] parameters = target.GetParameters();
            object[] args = parameters.Select(Bind).ToArray();
            object instance = target.IsStatic ? null : Activator.CreateInstance(type);
            object result = target.Invoke(instance, args);

            if (parameters.Any(p => p.ParameterType.IsByRef))
            {
                var all = new System.Collections.Generic.Dictionary<string, object> { { "return", result } };
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType.IsByRef) all[parameters[i].Name] = args[i];
                result = all;
            }
            // A workbook or a stream (the Excel exports) is answered as its bytes.
            if (result is NPOI.SS.UserModel.IWorkbook) { var ms = new System.IO.MemoryStream(); ((NPOI.SS.UserModel.IWorkbook)result).Write(ms); result = ms; }
            if (result is System.IO.MemoryStream) return File(((System.IO.MemoryStream)result).ToArray(), "application/octet-stream");
            if (result is ActionResult) return (ActionResult)result;
            if (result is string) return Content((string)result, "application/json");
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        private object Bind(ParameterInfo p)
        {
            Type t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
            // A field holding JSON text (a DataTable as an array of rows, a list, a dictionary) is read as JSON.
            string raw = t == typeof(string) ? null : ValueProvider.GetValue(p.Name)?.AttemptedValue;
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
            if (value == null && t.IsValueType) return Activator.CreateInstance(t);
            return value;
        }
    }
}
