/*
 * Renders the license page's default view with no model.
 */
using System.Web.Mvc;

namespace OpenData.Front.Controllers
{
    public class LicenseController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
