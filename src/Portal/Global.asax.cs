using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Portal
{
    /// <summary>
    /// The Portal web application: every job is a public method of a Biz class, reached as /{biz}/{method}.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute("Account", "Account/{action}", new { controller = "Account" });
            routes.MapRoute("Biz", "{biz}/{method}", new { controller = "Biz", action = "Call" });
        }

        protected void Application_Start()
        {
            RegisterRoutes(RouteTable.Routes);
            // JSON bodies bind through the dispatcher's own factory in the place of MVC's.
            var json = ValueProviderFactories.Factories.OfType<JsonValueProviderFactory>().First();
            ValueProviderFactories.Factories[ValueProviderFactories.Factories.IndexOf(json)] = new Controllers.JsonBodyValueProviderFactory();
        }
    }
}
