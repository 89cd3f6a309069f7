/*
 * Runs DataRepository against the live data service named by configuration, resolving repository
 * and configuration from UnityRoot's container. Load<T> turns each callback-style load into a
 * blocking call, so tests read results and errors directly. All set-level tests use container city
 * with pages of 5 rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using OpenData.Front.Bootstrapper;
using OpenData.Services;
using OpenData.Tools.Data;
using Unity;
using Xunit;

namespace OpenData.Tests
{
    public class DataRepositoryTests
    {
        private readonly DataRepository _repository = UnityRoot.Container.Resolve<DataRepository>();
        private readonly IConfigurationService _configuration = UnityRoot.Container.Resolve<IConfigurationService>();

        [Fact]
        public void ContainersCarryTheirEntitySetSummaries()
        {
            var containers = Load<List<Container>>((done, failed) =>
                _repository.LoadContainersAsync(BaseUrl, string.Empty, done, failed));

            Assert.Equal(new[] { "city", "transport", "archive" }, containers.Select(c => c.ContainerName));
            var parks = _repository.GetEntitySetSummary("city", "Parks");
            Assert.Equal("City parks", parks.EntitySetName);
            Assert.Equal(new DateTime(2011, 3, 15), parks.ReleaseDate);
            Assert.Equal(BaseUrl + "city/Parks", parks.DataServiceUrl);
            Assert.Null(_repository.GetEntitySetSummary("transport", "Stations").ExpiredDate);
            // Parks exists under city, but a lookup needs container and set together, so
            // archive/Parks gives null.
            Assert.Null(_repository.GetEntitySetSummary("archive", "Parks"));
        }

        [Fact]
        public void PagesLeadToTheEndOfTheSet()
        {
            var parameters = Parameters("Parks", null);
            var names = new List<object>();
            EntitySet page;
            do
            {
                page = Load<EntitySet>((done, failed) => _repository.LoadEntitySetAsync(parameters, done, failed));
                // The latitude column comes back typed as double, not as feed text.
                Assert.IsType<double>(page.DataTable.Rows[0]["latitude"]);
                names.AddRange(page.DataTable.Rows.Cast<DataRow>().Select(r => r["name"]));
                // Passing back the reported keys moves to the next page, and the loop stops when
                // the partition key comes back empty.
                parameters.NextPartitionKey = page.NextPartitionKey;
                parameters.NextRowKey = page.NextRowKey;
            }
            while (page.NextPartitionKey != string.Empty);

            // Twelve distinct names across pages of at most 5 means at least three requests.
            Assert.Equal(12, names.Distinct().Count());
            Assert.Equal(string.Empty, page.NextRowKey);
        }

        [Fact]
        public void FilterNarrowsTheRowsAndABadOneReachesTheErrorCallback()
        {
            var page = Load<EntitySet>((done, failed) => _repository.LoadEntitySetAsync(Parameters("Parks", "district eq 'North'"), done, failed));
            Assert.Equal(new[] { "Riverside", "Oak Hill", "Old Mill" }, page.DataTable.Rows.Cast<DataRow>().Select(r => r["name"]));
            // A filter the service rejects reaches the failed callback, and Load rethrows it as
            // the WebException itself rather than an AggregateException.
            Assert.Throws<WebException>(() => Load<EntitySet>((done, failed) =>
                _repository.LoadEntitySetAsync(Parameters("Parks", "latitude gt 1"), done, failed)));
        }

        [Fact]
        public void CsvAndDaisyHoldEveryRow()
        {
            var csv = Load<string>((done, failed) => _repository.LoadCsvDataAsync(Parameters("Parks", null), done, failed));
            var lines = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The 13 lines are the header plus 12 rows; RemoveEmptyEntries drops the empty piece
            // after the trailing CRLF.
            Assert.Equal(13, lines.Length);
            // The fourth line holds a name containing quotes and a comma, doubled and wrapped,
            // followed by the plain district East.
            Assert.StartsWith("\"Lake \"\"Blue\"\", East\",East,", lines[3]);

            var daisy = Load<XDocument>((done, failed) => _repository.LoadDaisyDataAsync(Parameters("Parks", null), done, failed));
            Assert.Equal(_configuration.GetConfigValue("DtdPath"), daisy.DocumentType.SystemId);
            // One header row plus one tr per entity.
            Assert.Equal(13, daisy.Descendants().Count(e => e.Name.LocalName == "tr"));
        }

        private string BaseUrl
        {
            get { return _configuration.GetConfigValue("BaseDataServiceUrl"); }
        }

        private DataRepositoryParameters Parameters(string entitySet, string filter)
        {
            return new DataRepositoryParameters { BaseServiceUrl = BaseUrl, DtdPath = _configuration.GetConfigValue("DtdPath"), Container = "city", EntitySetName = entitySet, Filter = filter, PageSize = 5 };
        }

        private static T Load<T>(Action<Action<T>, Action<Exception>> load)
        {
            var completion = new TaskCompletionSource<T>();
            // SetResult and SetException serve as the done and failed callbacks; a second call to
            // either would throw.
            load(completion.SetResult, completion.SetException);
            // Blocks until a callback fires; GetResult throws the stored exception unwrapped.
            return completion.Task.GetAwaiter().GetResult();
        }
    }
}
