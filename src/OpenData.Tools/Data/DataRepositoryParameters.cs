/*
 * Holds the inputs for one DataRepository load: the service base URL and DTD path, the container
 * and set, and a filter, page size and continuation keys, which the controller sets only for
 * browsing.
 */
namespace OpenData.Tools.Data
{
    public class DataRepositoryParameters
    {
        public string BaseServiceUrl { get; set; }

        public string DtdPath { get; set; }

        public string Container { get; set; }

        public string EntitySetName { get; set; }

        public string Filter { get; set; }

        public int PageSize { get; set; }

        public string NextPartitionKey { get; set; }

        public string NextRowKey { get; set; }
    }
}
