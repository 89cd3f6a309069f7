/*
 * Holds one page of an entity set: its rows in a DataTable named after the set with the invariant
 * culture, the keys that fetch the next page (empty on the last), and the keys that fetched this
 * page.
 */
namespace OpenData.Tools.Data
{
    using System.Data;
    using System.Globalization;

    public class EntitySet
    {
        public EntitySet(string name, string container)
        {
            Name = name;
            Container = container;
            DataTable = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
        }

        public string Name { get; private set; }

        public string Container { get; private set; }

        public DataTable DataTable { get; private set; }

        public string NextPartitionKey { get; set; }

        public string NextRowKey { get; set; }

        public string CurrentPartitionKey { get; set; }

        public string CurrentRowKey { get; set; }
    }
}
