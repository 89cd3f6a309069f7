/*
 * Sets up the MVC web application: at startup it installs a controller factory that draws
 * controllers from the shared Unity container, then registers areas, a global error filter and the
 * URL routes. At the start of each request it picks the thread culture from the Accept-Language
 * header. Start runs once, from Application_Start, while Application_BeginRequest runs on every
 * request, so each request thread gets its culture set again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using OpenData.Services;
using OpenData.Tools.Mvc;

namespace OpenData.Front.Bootstrapper
{
    public class ApplicationBootstrapper : HttpApplication
    {
        protected void Application_Start()
        {
            Start();           
        }

        /// <summary>
        /// Only the first Accept-Language entry decides. If it equals fr-fr in any letter case,
        /// both the culture and the UI culture become French; any other value, or a missing header,
        /// falls back to en-US. For example, "fr-FR,fr;q=0.9" gives fr-FR, while "fr;q=0.9,fr-FR"
        /// or plain "fr" gives en-US.
        /// </summary>
        protected void Application_BeginRequest() {
            if (!String.IsNullOrEmpty(Request.Headers["Accept-Language"]))
            {
                string strLang = Request.Headers["Accept-Language"];

                // Splitting on commas drops the later preferences, and a first entry that carries
                // a quality suffix, such as fr-FR;q=0.8, no longer equals fr-fr, so it falls back
                // to en-US.
                var strLangFirst = strLang.Split(',').FirstOrDefault();   // Get the first actual cultureInfo
                if (!string.IsNullOrEmpty(strLangFirst) && strLangFirst.Equals("fr-fr", StringComparison.InvariantCultureIgnoreCase))
                {
                    Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLangFirst);
                }
                else
                {
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                }
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
        }

        private void Start()
        {
            // Reading UnityRoot.Container here creates and fills the container on first use, so
            // controllers are activated through Unity from the first request on.
            ControllerBuilder.Current.SetControllerFactory(new DefaultControllerFactory(new UnityControllerActivator(UnityRoot.Container)));

            AreaRegistration.RegisterAllAreas();

            // Routes are registered after areas, so area routes sit earlier in the route table and
            // are tried before these.
            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);
        }

        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd resources are kept out of MVC routing so that their own handlers
            // serve them.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                "Default",                                              // Route name
                "{controller}/{action}",                                // URL with parameters
                new { controller = "Home", action = "Index" });

            routes.MapRoute(
                "Data",                                              // Route name
                "{controller}/{action}",                                // URL with parameters
                new { controller = "Data", action = "Index" });

            routes.MapRoute(
                "License",                                              // Route name
                "{controller}/{action}",                                // URL with parameters
                new { controller = "License", action = "Index" });

            // Routes are tried in order and the first match wins. The two-segment patterns above
            // match no URL longer than two segments, so longer Data URLs reach the patterns below.
            // Here mode may be left off, as in Data/Browse/c/e, while container and entitySet
            // default to empty strings.
            routes.MapRoute(
                "Browse",
                "Data/Browse/{container}/{entitySet}/{mode}",
                new { controller = "Data", action = "Browse", container = "", entitySet = "", mode = UrlParameter.Optional });

            routes.MapRoute(
                "BrowsePartial",
                "Data/BrowsePartial/{container}/{entitySet}/{mode}",
                new { controller = "Data", action = "BrowsePartial", container = "", entitySet = "", mode = UrlParameter.Optional });

            routes.MapRoute(
                "BrowseMapPartial",
                "Data/BrowseMapPartial/{container}/{entitySet}",
                new { controller = "Data", action = "BrowseMapPartial", container = "", entitySet = "" });

            routes.MapRoute(
                "EntitySetDetail",
                "Data/EntitySetDetail/{container}/{entitySet}",
                new { controller = "Data", action = "EntitySetDetail", container = "", entitySet = "" });

            // The remaining routes all take the form Data/{action}/{container}/{entitySet}, and
            // each names one action.
            routes.MapRoute(
                "GetJson",
                "Data/GetJson/{container}/{entitySet}",
                new { controller = "Data", action = "GetJson", container = "", entitySet = "" });

            routes.MapRoute(
                "DownloadCsv",
                "Data/DownloadCsv/{container}/{entitySet}",
                new { controller = "Data", action = "DownloadCsv", container = "", entitySet = "" });

            routes.MapRoute(
                "DownloadDaisy",
                "Data/DownloadDaisy/{container}/{entitySet}",
                new { controller = "Data", action = "DownloadDaisy", container = "", entitySet = "" });

            routes.MapRoute(
                "DownloadKml",
                "Data/DownloadKml/{container}/{entitySet}",
                new { controller = "Data", action = "DownloadKml", container = "", entitySet = "" });

            routes.MapRoute(
                "DownloadRdf",
                "Data/DownloadRdf/{container}/{entitySet}",
                new { controller = "Data", action = "DownloadRdf", container = "", entitySet = "" });

            routes.MapRoute(
                "DownloadJson",
                "Data/DownloadJson/{container}/{entitySet}",
                new { controller = "Data", action = "DownloadJson", container = "", entitySet = "" });  
        }
    }
}
