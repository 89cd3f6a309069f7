/*
 * Loads open-data catalogues and entity-set contents from a storage service and returns them
 * through callbacks, mostly on thread-pool threads. The container list and its entity-set
 * summaries live in static fields shared by all instances. A non-empty list is kept for an hour,
 * its refresh is serialized by a lock, and GetEntitySetSummary finds nothing until a load has
 * finished. Entity-set loads read column metadata first, build a DataTable from it, then fill rows
 * from one page of data and record paging keys. The other loaders return a whole set as CSV, an
 * XDocument, or raw KML, RDF or JSON text.
 */
namespace OpenData.Tools.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Xml.Linq;
    using Extensions;
    using OpenData.Services;

    public class DataRepository
    {
        /// <summary>
        /// Shared by every instance and replaced with a new list on refresh rather than changed in
        /// place, so a list already handed to a callback is not altered by a later refresh.
        /// </summary>
        private static List<Container> Containers = new List<Container>();
        /// <summary>
        /// Set only after a non-empty load; MinValue means no such load yet. The cache counts as
        /// fresh while this plus one hour is at or after now: a load stamped at 10:00 serves calls
        /// up to 11:00.
        /// </summary>
        private static DateTime _containerLastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Serializes refreshes so only one thread fetches the catalogue at a time.
        /// </summary>
        private static readonly object SyncContainers = new object();
        private readonly IConfigurationService _configurationService;

        public DataRepository(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        /// <summary>
        /// Returns null when the container is unknown or not loaded yet, otherwise the first
        /// summary whose EntitySet code matches, or null; both comparisons are ordinal and
        /// case-sensitive.
        /// </summary>
        public EntitySetSummary GetEntitySetSummary(string containerName, string entitySet)
        {
            var container = Containers.FirstOrDefault(c => c.ContainerName == containerName);
            return container == null ? null : container.EntitySets.FirstOrDefault(e => e.EntitySet == entitySet);
        }

        public void LoadEntitySetAsync(DataRepositoryParameters parameters, Action<EntitySet> callback, Action<Exception> errorCallback)
        {
            // Both callbacks run on the pool thread, and because callback sits inside the try, an
            // exception thrown by callback itself is also passed to errorCallback.
            ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        var provider = new StorageProvider(parameters.BaseServiceUrl, parameters.DtdPath);
                        var entitySet = new EntitySet(parameters.EntitySetName, parameters.Container);

                        var filter = "entityset eq '" + parameters.EntitySetName + "'";
                        var metadataXml = provider.GetMetadata(parameters.Container, "EntityMetadata", filter);

                        var properties = metadataXml.Elements("properties");
                        // These two entries describe the set itself rather than a field, so they
                        // are dropped before the remaining children become columns.
                        properties.Elements("entityset").Remove();
                        properties.Elements("entitykind").Remove();

                        // Only the first properties element defines columns, and First throws when
                        // there is none. Each child's name becomes a column name and its text is
                        // resolved with Type.GetType as the column type.
                        var descriptors = metadataXml.Elements("properties").First().Elements();
                        foreach (var descriptor in descriptors)
                        {
                            // The id column is always typed as Guid, whatever type text the
                            // metadata gives.
                            if (descriptor.Name == "entityid")
                            {
                                entitySet.DataTable.Columns.Add(descriptor.Name.ToString(), Type.GetType("System.Guid"));
                            }
                            else
                            {
                                entitySet.DataTable.Columns.Add(descriptor.Name.ToString(), Type.GetType(descriptor.Value));
                            }
                        }

                        // Fetches one page of at most PageSize rows, starting after the keys from
                        // the previous page; a null result leaves a table with columns but no rows
                        // and the paging keys unset.
                        var dataXml = provider.GetData(parameters.Container, parameters.EntitySetName, parameters.Filter, parameters.PageSize, parameters.NextPartitionKey, parameters.NextRowKey);
                        if (dataXml != null)
                        {
                            var rows = dataXml.Elements("properties");
                            foreach (var dataRow in rows)
                            {
                                try
                                {
                                    var row = entitySet.DataTable.NewRow();
                                    foreach (var dataField in dataRow.Elements())
                                    {
                                        try
                                        {
                                            // The DataRow converts the text to the column's type.
                                            // A field whose assignment throws, such as one with no
                                            // matching column or text the type cannot parse, is
                                            // skipped and left at its default while the rest of
                                            // the row is kept.
                                            row[dataField.Name.ToString()] = dataField.Value.ToString(CultureInfo.CurrentCulture);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    // If adding the row throws, only that row is dropped.
                                    entitySet.DataTable.Rows.Add(row);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // All four attributes must be present; a missing one throws and the
                            // whole load goes to errorCallback. The caller passes the next keys
                            // back as NextPartitionKey and NextRowKey to get the following page.
                            entitySet.NextPartitionKey = dataXml.Attribute("nextPartitionKey").Value;
                            entitySet.NextRowKey = dataXml.Attribute("nextRowKey").Value;
                            entitySet.CurrentPartitionKey = dataXml.Attribute("currentPartitionKey").Value;
                            entitySet.CurrentRowKey = dataXml.Attribute("currentRowKey").Value;
                        }

                        callback(entitySet);
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        public void LoadContainersAsync(string baseServiceUrl, string dtdPath, Action<List<Container>> callback, Action<Exception> errorCallback)
        {
            // Unlocked fast path: a non-empty list refreshed within the hour is returned
            // synchronously on the caller's thread and nothing is queued.
            if (Containers.Any() && _containerLastRefreshTime.AddHours(1) >= DateTime.Now)
            {
                callback(Containers);
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        lock (SyncContainers)
                        {
                            // Checked again under the lock because a refresh queued earlier may
                            // have finished while this one waited, and its result is reused
                            // instead of fetching again.
                            if (Containers.Any() && _containerLastRefreshTime.AddHours(1) >= DateTime.Now)
                            {
                                callback(Containers);
                                return;
                            }

                            var provider = new StorageProvider(baseServiceUrl, dtdPath);
                            // Asks for up to 1000 endpoints with no container or filter and reads
                            // only that first page.
                            var result = provider.GetData(string.Empty, "AvailableEndpoints", string.Empty, 1000, string.Empty, string.Empty);
                            var containers = new List<Container>();
                            if (result != null)
                            {
                                containers.AddRange(from e in result.Elements("properties") select new Container
                                    {
                                        // alias is required: an endpoint without it throws and
                                        // fails the whole load, while a missing description or
                                        // disclamer becomes an empty string.
                                        ContainerName = e.Element("alias").Value, 
                                        Description = e.Element("description") == null ? string.Empty : e.Element("description").Value, 
                                        Disclamer = e.Element("disclamer") == null ? string.Empty : e.Element("disclamer").Value
                                    });
                            }

                            // An empty catalogue is stored and returned, but the refresh time is
                            // not stamped, so the fast path stays off and the next call fetches
                            // again.
                            if (!containers.Any())
                            {
                                Containers = containers;
                                callback(Containers);
                                return;
                            }

                            var baseDataServiceUrl = _configurationService.GetConfigValue("BaseDataServiceUrl");
                            foreach (var container in containers)
                            {
                                // One request per container, made one after another; a null result
                                // gives that container an empty EntitySets list rather than null.
                                var data = provider.GetData(container.ContainerName, "TableMetadata", string.Empty, 1000, string.Empty, string.Empty);

                                container.EntitySets = (from element 
                                                        in data == null ? Enumerable.Empty<XElement>() : data.Elements("properties") 
                                                        select new EntitySetSummary
                                                                {
                                                                    // DataServiceUrl joins the base, the container and
                                                                    // the set with no separator after the base: base B/,
                                                                    // container c and set e give B/c/e, so the
                                                                    // configured base must end with its own separator.
                                                                    EntitySetName = element.TryGetElementValue("name"), 
                                                                    EntitySet = element.TryGetElementValue("entityset"), 
                                                                    Category = element.TryGetElementValue("category"), 
                                                                    Source = element.TryGetElementValue("source"), 
                                                                    Description = element.TryGetElementValue("description"), 
                                                                    Keywords = element.TryGetElementValue("keywords"), 
                                                                    Links = element.TryGetElementValue("links"), 
                                                                    EntityKind = element.TryGetElementValue("entitykind"), 
                                                                    ExpiredDate = element.TryGetDate("expireddate"), 
                                                                    ReleaseDate = element.TryGetDate("releaseddate"), 
                                                                    LastUpdateDate = element.TryGetDate("lastupdatedate"), 
                                                                    UpdateFrequency = element.TryGetElementValue("updatefrequency"), 
                                                                    GeographicCoverage = element.TryGetElementValue("geographiccoverage"), 
                                                                    DataServiceUrl = string.Format("{0}{1}/{2}", baseDataServiceUrl, container.ContainerName, element.TryGetElementValue("entityset"))
                                                                }).ToList();
                            }

                            // The new list is published before the callback runs, and the refresh
                            // time is stamped only after the callback returns.
                            Containers = containers;
                            callback(Containers);
                            _containerLastRefreshTime = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        /// <summary>
        /// Returns the whole entity set as CSV text. Exceptions from the fetch or from callback go
        /// to errorCallback.
        /// </summary>
        public void LoadCsvDataAsync(DataRepositoryParameters parameters, Action<string> callback, Action<Exception> errorCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    var provider = new StorageProvider(parameters.BaseServiceUrl, parameters.DtdPath);
                    try
                    {
                        var result = provider.GetDataAsCsv(parameters.Container, parameters.EntitySetName, null);
                        callback(result);
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        /// <summary>
        /// Same shape as the CSV loader, but the provider returns the data as an XDocument.
        /// </summary>
        public void LoadDaisyDataAsync(DataRepositoryParameters parameters, Action<XDocument> callback, Action<Exception> errorCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    var provider = new StorageProvider(parameters.BaseServiceUrl, parameters.DtdPath);
                    try
                    {
                        var result = provider.GetDataAsDaisy(parameters.Container, parameters.EntitySetName, null);
                        callback(result);
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        public void LoadKmlDataAsync(DataRepositoryParameters parameters, Action<string> callback, Action<Exception> errorCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // Goes to the service directly instead of the storage provider and picks
                        // the format by query string. No separator is added before the container,
                        // so the base URL must end with one.
                        var url = string.Format("{0}{1}/{2}?format=kml", parameters.BaseServiceUrl, parameters.Container, parameters.EntitySetName);
                        var request = WebRequest.Create(url);
                        var response = request.GetResponse();

                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            var result = reader.ReadToEnd();
                            callback(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        public void LoadRdfDataAsync(DataRepositoryParameters parameters, Action<string> callback, Action<Exception> errorCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // Same as the KML loader except that the query string asks for rdf.
                        var url = string.Format("{0}{1}/{2}?format=rdf", parameters.BaseServiceUrl, parameters.Container, parameters.EntitySetName);
                        var request = WebRequest.Create(url);
                        var response = request.GetResponse();

                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            var result = reader.ReadToEnd();
                            callback(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }

        public void LoadJsonDataAsync(DataRepositoryParameters parameters, Action<string> callback, Action<Exception> errorCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // Same as the KML loader except that the query string asks for json.
                        var url = string.Format("{0}{1}/{2}?format=json", parameters.BaseServiceUrl, parameters.Container, parameters.EntitySetName);
                        var request = WebRequest.Create(url);
                        var response = request.GetResponse();

                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            var result = reader.ReadToEnd();
                            callback(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCallback(ex);
                    }
                });
        }
    }

    /// <summary>
    /// One catalogue entry. EntitySets stays null until the container loader fills it, and that
    /// loader sets it on every container in a non-empty catalogue.
    /// </summary>
    public class Container
    {
        public string ContainerName { get; set; }

        public string Description { get; set; }

        public string Disclamer { get; set; }

        public List<EntitySetSummary> EntitySets { get; set; }
    }
}
