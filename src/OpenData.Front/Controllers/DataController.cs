/*
 * Serves entity-set browsing and downloads through asynchronous MVC actions. Each XxxAsync action
 * raises the AsyncManager's outstanding-operation count and starts a DataRepository load, passing
 * Done and Failed as callbacks. Those callbacks store the outcome under "result" or "error" in
 * AsyncManager.Parameters and lower the count, and MVC then calls the matching XxxCompleted with
 * those values bound to its parameters. Every Completed method first rethrows a stored error, then
 * renders a view, a partial, JSON content or a file. The service URL and DTD path are read from
 * the configuration service each time they are used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Web.Mvc;
using System.Xml.Linq;
using OpenData.Front.Models;
using OpenData.Services;
using OpenData.Tools.Data;

namespace OpenData.Front.Controllers
{
    public class DataController : AsyncController
    {
        private const int PageSize = 10;
        private readonly DataRepository _dataRepository;
        private readonly IConfigurationService _configurationService;

        public DataController(DataRepository dataRepository, IConfigurationService configurationService)
        {
            _dataRepository = dataRepository;
            _configurationService = configurationService;
        }

        public void IndexAsync()
        {
            // The count is raised before the load starts because Done or Failed lowers it again,
            // and MVC runs IndexCompleted once it is back to zero.
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadContainersAsync(BaseDataServiceUrl, DtdPath, Done, Failed);
        }

        public ActionResult IndexCompleted(List<Container> result, Exception error)
        {
            Rethrow(error);
            return View(new DataIndexViewModel { Containers = result });
        }

        public void EntitySetDetailAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            // The container list handed to the callback is ignored: once loading finishes, the
            // summary is looked up by container and set name, and Done stores null for an unknown
            // pair.
            _dataRepository.LoadContainersAsync(BaseDataServiceUrl, DtdPath, containers => Done(_dataRepository.GetEntitySetSummary(container, entitySet)), Failed);
        }

        public ActionResult EntitySetDetailCompleted(EntitySetSummary result, Exception error)
        {
            Rethrow(error);
            // A null summary, such as city/Unknown in the site tests, gives a 404 instead of an
            // empty view.
            return result == null ? (ActionResult)HttpNotFound() : View(result);
        }

        public void BrowseAsync(string container, string entitySet, string mode, string filter, string nextPartitionKey, string nextRowKey)
        {
            ViewBag.Filter = filter;
            // Only a mode of exactly "map" adds the map model, which holds route URLs and loads no
            // data; any other value, null included, leaves ViewBag.Map null.
            ViewBag.Map = mode == "map" ? MapModel(container, entitySet) : null;
            AsyncManager.OutstandingOperations.Increment();
            var parameters = Parameters(container, entitySet);
            parameters.Filter = filter;
            // Null keys ask for the first page; passing back the NextPartitionKey and NextRowKey
            // of a previous page asks for the page after it.
            parameters.PageSize = PageSize;
            parameters.NextPartitionKey = nextPartitionKey;
            parameters.NextRowKey = nextRowKey;
            _dataRepository.LoadEntitySetAsync(parameters, Done, Failed);
        }

        public ActionResult BrowseCompleted(EntitySet result, Exception error)
        {
            Rethrow(error);
            return View(result);
        }

        public void BrowsePartialAsync(string container, string entitySet, string mode, string filter, string nextPartitionKey, string nextRowKey)
        {
            // Reuses BrowseAsync as it is, so the count is raised once and ViewBag is filled the
            // same way; only the completed method differs, rendering a partial.
            BrowseAsync(container, entitySet, mode, filter, nextPartitionKey, nextRowKey);
        }

        public ActionResult BrowsePartialCompleted(EntitySet result, Exception error)
        {
            Rethrow(error);
            return PartialView(result);
        }

        /// <summary>
        /// Runs synchronously: it builds the map model from route URLs without calling the
        /// repository.
        /// </summary>
        public ActionResult BrowseMapPartial(string container, string entitySet)
        {
            return PartialView(MapModel(container, entitySet));
        }

        public void GetJsonAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadJsonDataAsync(Parameters(container, entitySet), Done, Failed);
        }

        public ActionResult GetJsonCompleted(string result, Exception error)
        {
            Rethrow(error);
            return Content(result, "application/json");
        }

        public void DownloadCsvAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadCsvDataAsync(Parameters(container, entitySet), Done, Failed);
        }

        public ActionResult DownloadCsvCompleted(string result, Exception error)
        {
            return Download(result, error, "text/csv", ".csv");
        }

        public void DownloadDaisyAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadDaisyDataAsync(Parameters(container, entitySet), Done, Failed);
        }

        public ActionResult DownloadDaisyCompleted(XDocument result, Exception error)
        {
            return Download(result, error, "application/x-dtbook+xml", ".xml");
        }

        public void DownloadKmlAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadKmlDataAsync(Parameters(container, entitySet), Done, Failed);
        }

        public ActionResult DownloadKmlCompleted(string result, Exception error)
        {
            return Download(result, error, "application/vnd.google-earth.kml+xml", ".kml");
        }

        public void DownloadRdfAsync(string container, string entitySet)
        {
            AsyncManager.OutstandingOperations.Increment();
            _dataRepository.LoadRdfDataAsync(Parameters(container, entitySet), Done, Failed);
        }

        public ActionResult DownloadRdfCompleted(string result, Exception error)
        {
            return Download(result, error, "application/rdf+xml", ".rdf");
        }

        public void DownloadJsonAsync(string container, string entitySet)
        {
            // Starts the same JSON load as GetJsonAsync, but MVC pairs it with
            // DownloadJsonCompleted, which sends the text as a file named after the set instead of
            // as inline content.
            GetJsonAsync(container, entitySet);
        }

        public ActionResult DownloadJsonCompleted(string result, Exception error)
        {
            return Download(result, error, "application/json", ".json");
        }

        protected override void EndExecute(IAsyncResult asyncResult)
        {
            // Mono's System.Web has no request SynchronizationContext, so an async action ends without HttpContext.Current.
            System.Web.HttpContext.Current = HttpContext.ApplicationInstance.Context;
            // This is set before base.EndExecute, which finishes the action, so everything run
            // from there sees the request's context.
            base.EndExecute(asyncResult);
        }

        private string BaseDataServiceUrl
        {
            // Read from configuration on every access; the controller does no caching.
            get { return _configurationService.GetConfigValue("BaseDataServiceUrl"); }
        }

        private string DtdPath
        {
            get { return _configurationService.GetConfigValue("DtdPath"); }
        }

        private DataRepositoryParameters Parameters(string container, string entitySet)
        {
            return new DataRepositoryParameters { BaseServiceUrl = BaseDataServiceUrl, DtdPath = DtdPath, Container = container, EntitySetName = entitySet };
        }

        private BrowseMapViewModel MapModel(string container, string entitySet)
        {
            return new BrowseMapViewModel
                {
                    Container = container,
                    EntitySet = entitySet,
                    KmlUrl = Url.RouteUrl("DownloadKml", new { container, entitySet }),
                    JsonUrl = Url.RouteUrl("GetJson", new { container, entitySet })
                };
        }

        private void Done(object result)
        {
            // The keys "result" and "error" must match the parameter names of the Completed
            // methods, because MVC binds them by name.
            AsyncManager.Parameters["result"] = result;
            AsyncManager.OutstandingOperations.Decrement();
        }

        private void Failed(Exception error)
        {
            AsyncManager.Parameters["error"] = error;
            AsyncManager.OutstandingOperations.Decrement();
        }

        private ActionResult Download(object result, Exception error, string contentType, string extension)
        {
            Rethrow(error);
            // Rethrow runs first, so result is only read after a successful load. The file name is
            // the entitySet route value plus the extension, so Parks and .csv give Parks.csv.
            return File(Encoding.UTF8.GetBytes(result.ToString()), contentType, RouteData.Values["entitySet"] + extension);
        }

        private static void Rethrow(Exception error)
        {
            if (error != null)
            {
                // ExceptionDispatchInfo rethrows the callback's exception with its original stack
                // trace, which a plain throw of error would replace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
