// Stand-in for the BPM engine's (Activiti's) REST API: the calls the portal's BPM client makes, on the
// address of ActivitiUrl, with the engine's state in the Activiti database (see Engine.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ActivitiServer
{
    /// <summary>An answer other than success: the status and a message.</summary>
    class Status : Exception
    {
        public readonly int Code;
        public Status(int code, string message) : base(message) { Code = code; }
    }

    static class Program
    {
        static string root, password;
        static Engine engine;

        /// <summary>args[0]: the portal's Web.config (ActivitiUrl, ActivitiDefaultPassword, ProcessDefinitionKey, connection string rt).</summary>
        static void Main(string[] args)
        {
            var config = XDocument.Load(args[0]);
            string Setting(string key) => config.Descendants("appSettings").Elements("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;
            string rt = config.Descendants("connectionStrings").Elements("add").First(e => (string)e.Attribute("name") == "rt").Attribute("connectionString").Value;
            root = Setting("ActivitiUrl");
            password = Setting("ActivitiDefaultPassword");
            engine = new Engine(rt.Replace("RuntimeC", "Activiti"), rt, root, Setting("ProcessDefinitionKey"));

            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Console.WriteLine("BPM stand-in: " + root);
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        static void Handle(HttpListenerContext context)
        {
            int status = 200;
            JToken answer;
            try
            {
                answer = Answer(context.Request, ref status);
            }
            catch (Status ex)
            {
                status = ex.Code;
                answer = new JObject { ["message"] = ex.Message };
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new JObject { ["message"] = ex.Message };
                Console.WriteLine(ex);
            }
            var response = context.Response;
            response.StatusCode = status;
            if (answer != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        static JToken Answer(HttpListenerRequest request, ref int status)
        {
            string raw = request.RawUrl;
            int mark = raw.IndexOf('?');
            string[] path = raw.Substring(0, mark < 0 ? raw.Length : mark).Substring(new Uri(root).AbsolutePath.Length)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            // Uri.UnescapeDataString leaves '+' as it is, and only the first of repeated
            // parameters counts, whereas the servlet container under Activiti's REST API decodes
            // '+' in a query as a space.
            var query = mark < 0 ? new Dictionary<string, string>() : raw.Substring(mark + 1).Split('&').Where(p => p != "")
                .Select(p => p.Split(new[] { '=' }, 2)).GroupBy(p => Uri.UnescapeDataString(p[0]))
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().Length > 1 ? g.First()[1] : ""));
            JObject body = Body(request);
            // The call with its ids in braces, e.g. "GET runtime/process-instances/{id}/variables/{name}".
            string call = request.HttpMethod + " " + string.Join("/", path.Select((s, i) => i == 2 && path[0] == "runtime" ? "{id}" : i == 4 ? "{name}" : s));

            if (call == "POST identity/login")
            {
                return new JObject { ["success"] = Account((string)body["userId"]) && (string)body["password"] == password };
            }
            string user = User(request);
            switch (call)
            {
                case "GET repository/process-definitions":
                    return engine.NewestProcessDefinition(Required(query, "key"));
                case "POST form/form-data":
                    var properties = (body["properties"] as JArray ?? new JArray()).Select(p => new KeyValuePair<string, string>((string)p["id"], (string)p["value"])).ToList();
                    if (body["taskId"] != null && body["taskId"].Type != JTokenType.Null)
                    {
                        engine.Complete((string)body["taskId"], properties);
                        status = 204;
                        return null;
                    }
                    return engine.Start((string)body["processDefinitionId"] ?? throw new Status(400, "processDefinitionId or taskId is required"),
                        (string)body["businessKey"], user, properties);
                case "GET runtime/process-instances/{id}/variables/{name}":
                    return engine.Variable(path[2], path[4]);
                case "GET history/historic-variable-instances":
                    return engine.HistoricVariables(Required(query, "processInstanceId"), query.TryGetValue("variableName", out string name) ? name : null, Paging(query, "variableName"));
                case "GET runtime/tasks":
                    return engine.Tasks(QueryFilter(query, taskParameters), Paging(query, "id"));
                case "POST query/tasks":
                    return engine.Tasks(TaskFilter(body), Paging(query, "id"));
                case "PUT runtime/tasks/{id}":
                    if (body.Property("assignee") == null) throw new Status(400, "Only the assignee of a task can be changed");
                    return engine.Reassign(path[2], (string)body["assignee"]);
                case "POST runtime/tasks/{id}":
                    if ((string)body["action"] != "complete") throw new Status(400, "Unsupported action");
                    engine.Complete(path[2], (body["variables"] as JArray ?? new JArray()).Select(v => new KeyValuePair<string, string>((string)v["name"], (string)v["value"])).ToList());
                    return null;
                case "GET history/historic-task-instances":
                    return engine.HistoricTasks(QueryFilter(query, historicTaskParameters), Paging(query, "startTime"));
            }
            throw new Status(404, "Not found: " + request.HttpMethod + " " + raw);
        }

        static JObject Body(HttpListenerRequest request)
        {
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (text.Trim() == "") return new JObject();
            var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader) as JObject ?? throw new Status(400, "A JSON object is expected");
        }

        /// <summary>An account is a user code, with "@tenant" or without: "" and "@tenant" are none.</summary>
        static bool Account(string userId) => !string.IsNullOrEmpty(userId) && !userId.StartsWith("@");

        /// <summary>The Basic credentials' user; every call but login needs the engine password.</summary>
        static string User(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string[] credentials = header.StartsWith("Basic ")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2) : new string[0];
            // Every account shares the one password from ActivitiDefaultPassword, and the user
            // need not exist anywhere; Activiti checks each user's own password in its identity
            // service.
            if (credentials.Length != 2 || !Account(credentials[0]) || credentials[1] != password) throw new Status(401, "Unauthorized");
            return credentials[0];
        }

        static string Required(Dictionary<string, string> query, string name) =>
            query.TryGetValue(name, out string value) ? value : throw new Status(400, name + " is required");

        static Paging Paging(Dictionary<string, string> query, string sort)
        {
            int Number(string name, int value) => !query.ContainsKey(name) ? value
                : int.TryParse(query[name], out int n) && n >= 0 ? n : throw new Status(400, name + " must be a number");
            string order = query.TryGetValue("order", out string o) ? o : "asc";
            if (order != "asc" && order != "desc") throw new Status(400, "order must be asc or desc");
            return new Paging { Sort = query.TryGetValue("sort", out string s) ? s : sort, Order = order, Start = Number("start", 0), Size = Number("size", 10) };
        }

        /// <summary>The conditions of the query parameters of GET runtime/tasks.</summary>
        static readonly Dictionary<string, string> taskParameters = new Dictionary<string, string>
        {
            ["processInstanceId"] = "t.PROC_INST_ID_ = {0}",
            ["assignee"] = "t.ASSIGNEE_ = {0}",
            ["name"] = "t.NAME_ = {0}::citext",
            ["descriptionLike"] = "t.DESCRIPTION_ like {0}::citext",
            // The engine ran on SQL Server, whose LIKE has character classes ('[WN]%[nk]');
            // SIMILAR TO reads them the same way.
            ["processDefinitionKeyLike"] = "t.PROC_DEF_ID_ in (select ID_ from ACT_RE_PROCDEF where KEY_ similar to {0})",
        };

        /// <summary>The conditions of the query parameters of GET history/historic-task-instances.</summary>
        static readonly Dictionary<string, string> historicTaskParameters = new Dictionary<string, string>
        {
            ["taskAssignee"] = "t.ASSIGNEE_ = {0}",
            ["taskDeleteReason"] = "t.DELETE_REASON_ = {0}",
            ["taskName"] = "t.NAME_ = {0}::citext",
            ["taskDescriptionLike"] = "t.DESCRIPTION_ like {0}::citext",
            ["finishedAfter"] = "t.END_TIME_ > {0}",
            ["startBefore"] = "t.START_TIME_ < {0}",
        };

        static Filter QueryFilter(Dictionary<string, string> query, Dictionary<string, string> parameters)
        {
            var filter = new Filter();
            // Query parameters missing from the map are dropped silently, so a filter that
            // Activiti would apply is ignored here and more rows come back.
            foreach (var p in query.Where(p => parameters.ContainsKey(p.Key)))
            {
                filter.Add(parameters[p.Key], p.Key.EndsWith("After") || p.Key.EndsWith("Before") ? (object)Date(p.Value) : p.Value);
            }
            return filter;
        }

        static Filter TaskFilter(JObject body)
        {
            var filter = new Filter();
            // Only processDefinitionKey, assignee and equals on process instance variables are
            // read from the body; Activiti's task query also takes many more fields and operations
            // such as notEquals and like.
            if (body["processDefinitionKey"] != null) filter.Add("t.PROC_DEF_ID_ in (select ID_ from ACT_RE_PROCDEF where KEY_ = {0})", (string)body["processDefinitionKey"]);
            if (body["assignee"] != null && body["assignee"].Type != JTokenType.Null) filter.Add("t.ASSIGNEE_ = {0}", (string)body["assignee"]);
            foreach (var v in body["processInstanceVariables"] as JArray ?? new JArray())
            {
                if ((string)v["operation"] != "equals") throw new Status(400, "Only the operation equals is supported");
                filter.Add("exists (select 1 from ACT_RU_VARIABLE v where v.PROC_INST_ID_ = t.PROC_INST_ID_ and v.NAME_ = {0} and v.TEXT_ = {1})", (string)v["name"], (string)v["value"]);
            }
            return filter;
        }

        /// <summary>A date in ISO 8601 form, as the engine reads it: 2016-07-12 or 2016-07-12T08:00:00.000+08:00.</summary>
        static DateTime Date(string text) =>
            DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss.FFFK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                ? d : throw new Status(400, "Not a date: " + text);
    }
}
