/*
 * MVC controller with two actions; each returns the view matching its action name and passes no
 * model.
 */
using System;
using System.Web.Mvc;

namespace OpenData.Front.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult BrowseApplications()
        {
            return View();
        }
    }
}
