/*
 * Reads entity sets from an OData-style table service over HTTP. GetData fetches one page and
 * turns each feed "properties" element into a plain element without PartitionKey, RowKey and
 * Timestamp. It tags the result with the continuation keys from the response headers and with the
 * keys it was asked for. GetTable calls GetData page after page until no continuation key comes
 * back, then builds a header row plus one string row per entity. GetDataAsCsv and GetDataAsDaisy
 * render that table.
 */
namespace OpenData.Tools.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;

    public class StorageProvider
    {
        private static readonly string[] KeyProperties = { "PartitionKey", "RowKey", "Timestamp" };
        private static readonly XNamespace DtBook = "http://www.daisy.org/z3986/2005/dtbook/";
        private readonly string _baseServiceUrl;
        private readonly string _dtdPath;

        public StorageProvider(string baseServiceUrl, string dtdPath)
        {
            _baseServiceUrl = baseServiceUrl;
            _dtdPath = dtdPath;
        }

        public XElement GetMetadata(string container, string entitySet, string filter)
        {
            // Returns one page of up to 1000 entities from the start of the set; continuation keys
            // in the result are not followed.
            return GetData(container, entitySet, filter, 1000, string.Empty, string.Empty);
        }

        public XElement GetData(string container, string entitySet, string filter, int pageSize, string nextPartitionKey, string nextRowKey)
        {
            var url = string.Format("{0}{1}{2}?$top={3}", _baseServiceUrl, string.IsNullOrEmpty(container) ? string.Empty : container + "/", entitySet, pageSize);
            if (!string.IsNullOrEmpty(filter))
            {
                url += "&$filter=" + Uri.EscapeDataString(filter);
            }

            if (!string.IsNullOrEmpty(nextPartitionKey))
            {
                // The row key is sent only together with a partition key, and a null row key goes
                // out as an empty value.
                url += "&NextPartitionKey=" + Uri.EscapeDataString(nextPartitionKey) + "&NextRowKey=" + Uri.EscapeDataString(nextRowKey ?? string.Empty);
            }

            try
            {
                using (var response = WebRequest.Create(url).GetResponse())
                {
                    var feed = XDocument.Load(response.GetResponseStream());
                    // Missing continuation headers become empty strings, which GetTable reads as
                    // the last page; the current keys echo the ones this request used.
                    return new XElement(
                        "data",
                        new XAttribute("nextPartitionKey", response.Headers["x-ms-continuation-NextPartitionKey"] ?? string.Empty),
                        new XAttribute("nextRowKey", response.Headers["x-ms-continuation-NextRowKey"] ?? string.Empty),
                        new XAttribute("currentPartitionKey", nextPartitionKey ?? string.Empty),
                        new XAttribute("currentRowKey", nextRowKey ?? string.Empty),
                        from properties in feed.Descendants()
                        where properties.Name.LocalName == "properties"
                        select new XElement(
                            "properties",
                            from property in properties.Elements()
                            where !KeyProperties.Contains(property.Name.LocalName)
                            select new XElement(property.Name.LocalName, property.Value)));
                }
            }
            catch (WebException ex)
            {
                // Only a 404 maps to null; any other status, such as a rejected filter, and any
                // failure with no response are rethrown.
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw;
            }
        }

        public string GetDataAsCsv(string container, string entitySet, string filter)
        {
            var table = GetTable(container, entitySet, filter);
            // Cells are joined with commas and rows with CRLF, and the text ends with a CRLF. With
            // no entities the table is a single empty header row, so the result is a lone CRLF.
            return string.Join("\r\n", table.Select(row => string.Join(",", row.Select(QuoteCsv)))) + "\r\n";
        }

        public XDocument GetDataAsDaisy(string container, string entitySet, string filter)
        {
            var table = GetTable(container, entitySet, filter);
            // table[0] always exists because GetTable always returns a header row, so the th row
            // is written even for an empty set, with one td row per entity after it.
            return new XDocument(
                new XDocumentType("dtbook", "-//NISO//DTD dtbook 2005-3//EN", _dtdPath, null),
                new XElement(
                    DtBook + "dtbook",
                    new XAttribute("version", "2005-3"),
                    new XElement(DtBook + "head", new XElement(DtBook + "meta", new XAttribute("name", "dc:Title"), new XAttribute("content", entitySet))),
                    new XElement(
                        DtBook + "book",
                        new XElement(DtBook + "frontmatter", new XElement(DtBook + "doctitle", entitySet)),
                        new XElement(
                            DtBook + "bodymatter",
                            new XElement(
                                DtBook + "level1",
                                new XElement(DtBook + "h1", entitySet),
                                new XElement(
                                    DtBook + "table",
                                    new XElement(DtBook + "tr", table[0].Select(c => new XElement(DtBook + "th", c))),
                                    table.Skip(1).Select(row => new XElement(DtBook + "tr", row.Select(v => new XElement(DtBook + "td", v))))))))));
        }

        private List<List<string>> GetTable(string container, string entitySet, string filter)
        {
            var entities = new List<XElement>();
            var nextPartitionKey = string.Empty;
            var nextRowKey = string.Empty;
            do
            {
                // Pages of 1000 are chained through the continuation keys. A null page means a
                // request returned 404, and it is reported as an unknown set.
                var page = GetData(container, entitySet, filter, 1000, nextPartitionKey, nextRowKey);
                if (page == null)
                {
                    throw new InvalidOperationException("Unknown entity set: " + entitySet);
                }

                entities.AddRange(page.Elements("properties"));
                nextPartitionKey = page.Attribute("nextPartitionKey").Value;
                nextRowKey = page.Attribute("nextRowKey").Value;
            }
            while (nextPartitionKey != string.Empty);

            // Columns are the union of child names across all entities, each name once, and an
            // entity lacking one gets an empty cell. Entity A with name and district and entity B
            // with name and latitude give three columns, and A's latitude is empty.
            var columns = entities.SelectMany(e => e.Elements()).Select(e => e.Name.LocalName).Distinct().ToList();
            return new[] { columns }.Concat(entities.Select(e => columns.Select(c => (string)e.Element(c) ?? string.Empty).ToList())).ToList();
        }

        private static string QuoteCsv(string value)
        {
            // A value is quoted only if it holds a comma, quote, CR or LF, and inner quotes are
            // doubled: Lake "Blue", East becomes "Lake ""Blue"", East".
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
