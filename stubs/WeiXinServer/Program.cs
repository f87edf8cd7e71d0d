// Stand-in for the enterprise WeChat API and the WeChat Pay unified order (servers that can't be had):
// an HttpListener on 127.0.0.1 that serves the paths the portal's handler calls, from a seed file.
// Usage: mono WeiXinServer.exe <seed.json> <messages.jsonl> [prefix, default http://127.0.0.1:8082/]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WeiXinServer
{
    /// <summary>A request as the handlers see it: path, query, body text; the answer is text of a type.</summary>
    class Request
    {
        public string Path;
        public NameValueCollection Query;
        public string Body;
    }

    class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Bytes;
        public string FileName;

        public static Answer Text(string text, string type) => new Answer { ContentType = type, Bytes = Encoding.UTF8.GetBytes(text) };
        public static Answer Json(JObject o) => Text(o.ToString(Newtonsoft.Json.Formatting.None), "application/json; charset=utf-8");
        public static Answer Error(long errcode, string errmsg) => Json(new JObject { ["errcode"] = errcode, ["errmsg"] = errmsg });
        public static Answer NotFound(string what) => new Answer { Status = 404, ContentType = "text/plain; charset=utf-8", Bytes = Encoding.UTF8.GetBytes(what) };
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WeiXinServer.exe <seed.json> <messages.jsonl> [prefix]");
                return 2;
            }
            var server = new Server(JObject.Parse(File.ReadAllText(args[0])), args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 2 ? args[2] : "http://127.0.0.1:8082/");
            listener.Start();
            Console.WriteLine("WeiXinServer listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                var context = listener.GetContext();
                Answer answer;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var request = new Request { Path = context.Request.Url.AbsolutePath.Trim('/'), Query = context.Request.QueryString, Body = body };
                    answer = server.Handle(request);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    answer = Answer.Error(47001, "data format error");
                }
                catch (Exception e)
                {
                    answer = new Answer { Status = 500, ContentType = "text/plain; charset=utf-8", Bytes = Encoding.UTF8.GetBytes(e.ToString()) };
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + answer.Status);
                try
                {
                    context.Response.StatusCode = answer.Status;
                    context.Response.ContentType = answer.ContentType;
                    if (answer.FileName != null) context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + answer.FileName + "\"");
                    context.Response.ContentLength64 = answer.Bytes.Length;
                    context.Response.OutputStream.Write(answer.Bytes, 0, answer.Bytes.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }
    }
}
