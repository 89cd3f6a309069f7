using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace OpenData.Tests
{
    public class SiteTests
    {
        [Theory]
        [InlineData("/", "Open Data")]
        [InlineData("/Home/BrowseApplications", "Applications")]
        [InlineData("/License", "License")]
        public void PagesAreServedInTheLayout(string path, string heading)
        {
            var page = Get(path);
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("<h1>" + heading + "</h1>", page.Body);
            // Each page must also carry the layout's Applications link.
            Assert.Contains("<a href=\"/Home/BrowseApplications\">Applications</a>", page.Body);
        }

        [Fact]
        public void CatalogueListsEveryContainerAndSet()
        {
            var body = Get("/Data").Body;
            Assert.Contains("<h2>transport</h2>", body);
            Assert.Contains("<a href=\"/Data/EntitySetDetail/city/Parks\">City parks</a>", body);
            Assert.Contains("<a href=\"/Data/EntitySetDetail/transport/Stations\">Stations</a>", body);
        }

        [Fact]
        public void DetailShowsTheSummaryAndAnUnknownSetIsNotFound()
        {
            var body = Get("/Data/EntitySetDetail/city/Parks").Body;
            // The description is expected HTML-encoded, with its line break shown as <br /> and
            // its URLs turned into links that open in a new window.
            Assert.Contains("parks &amp; gardens of the city.<br />More at <a href=\"http://example.org/parks\" target=\"_blank\">http://example.org/parks</a> (map: <a href=\"http://example.org/parks/map\" target=\"_blank\">http://example.org/parks/map</a>)", body);
            Assert.Contains("http://127.0.0.1:18081/v1/city/Parks", body);
            Assert.Equal(HttpStatusCode.NotFound, Get("/Data/EntitySetDetail/city/Unknown").Status);
        }

        [Fact]
        public void BrowsePagesOnAndFilters()
        {
            var first = Get("/Data/Browse/city/Parks").Body;
            // Eleven <tr> means the header row plus a page of 10; the second page holds the
            // remaining 2 plus the header and has no Next link.
            Assert.Equal(11, Regex.Matches(first, "<tr>").Count);
            // The href is HTML-decoded before use, since attribute text can carry entities such as
            // &amp;.
            var next = WebUtility.HtmlDecode(Regex.Match(first, "href=\"([^\"]*)\">Next<").Groups[1].Value);
            var second = Get(next).Body;
            Assert.Equal(3, Regex.Matches(second, "<tr>").Count);
            Assert.DoesNotContain(">Next<", second);
            // The North filter leaves 3 rows plus the header.
            Assert.Equal(4, Regex.Matches(Get("/Data/Browse/city/Parks?filter=district%20eq%20'North'").Body, "<tr>").Count);
        }

        [Fact]
        public void UnreadableFilterShowsTheErrorPage()
        {
            var page = Get("/Data/Browse/city/Parks?filter=latitude%20gt%201");
            // A filter the data service rejects is rethrown by the controller and ends as a 500
            // with the error page.
            Assert.Equal(HttpStatusCode.InternalServerError, page.Status);
            Assert.Contains("Sorry, an error occurred", page.Body);
        }

        [Fact]
        public void MapCarriesWorkingKmlAndJsonUrls()
        {
            var map = Get("/Data/Browse/city/Parks/map").Body;
            var kml = Get(Regex.Match(map, "data-kml-url=\"([^\"]*)\"").Groups[1].Value).Body;
            var json = Get(Regex.Match(map, "data-json-url=\"([^\"]*)\"").Groups[1].Value).Body;
            // Both map URLs must resolve: the KML has 12 placemarks, and the JSON has 12 RowKey
            // entries.
            Assert.Equal(12, Regex.Matches(kml, "<Placemark>").Count);
            Assert.Equal(12, Regex.Matches(json, "\"RowKey\"").Count);
        }

        [Theory]
        [InlineData("Csv", "text/csv", "Parks.csv", "\r\n", 13)]
        [InlineData("Daisy", "application/x-dtbook+xml", "Parks.xml", "<tr>", 13)]
        [InlineData("Kml", "application/vnd.google-earth.kml+xml", "Parks.kml", "<Placemark>", 12)]
        [InlineData("Rdf", "application/rdf+xml", "Parks.rdf", "<rdf:Description ", 12)]
        [InlineData("Json", "application/json", "Parks.json", "\"RowKey\"", 12)]
        public void DownloadsGiveTheWholeSet(string format, string contentType, string fileName, string rowMark, int rows)
        {
            var download = Get("/Data/Download" + format + "/city/Parks");
            // The check uses StartsWith because a charset may follow the content type; the file
            // name is the set name plus the format's extension.
            Assert.StartsWith(contentType, download.Headers["Content-Type"]);
            Assert.Contains("filename=" + fileName, download.Headers["Content-Disposition"]);
            // CSV counts 13 CRLFs and DAISY counts 13 <tr>, the header row included; the other
            // formats count one mark per entity.
            Assert.Equal(rows, Regex.Matches(download.Body, Regex.Escape(rowMark)).Count);
        }

        [Fact]
        public void DatesFollowTheRequestCulture()
        {
            // The same release date renders day-first for a French Accept-Language and month-first
            // without that header.
            Assert.Contains("<dd>15/03/2011</dd>", Get("/Data/EntitySetDetail/city/Parks", "fr-FR,fr;q=0.8").Body);
            Assert.Contains("<dd>3/15/2011</dd>", Get("/Data/EntitySetDetail/city/Parks").Body);
        }

        private static (HttpStatusCode Status, string Body, WebHeaderCollection Headers) Get(string path, string language = null)
        {
            var request = WebRequest.Create("http://127.0.0.1:18080" + path);
            if (language != null)
            {
                request.Headers["Accept-Language"] = language;
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // Error statuses raise a WebException with the response attached; a failure with
                // no response, such as a refused connection, leaves the response null.
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (response.StatusCode, reader.ReadToEnd(), response.Headers);
            }
        }
    }
}
