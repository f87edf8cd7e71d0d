// Stand-in for the maker's MVC helper JsonMsg (in the MVC namespace, as its callers import it):
// a message with msg (empty means success), data, success and row, answered as JSON.
using System.Web.Mvc;
using Newtonsoft.Json;

namespace System.Web.Mvc
{
    public class JsonMsg : ActionResult
    {
        public string msg = "";
        public object data;
        public bool success;
        public object row;

        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.Write(JsonConvert.SerializeObject(new { msg, data, success, row }));
        }
    }
}
