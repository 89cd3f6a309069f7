/*
 * Catalogue record for one entity set: descriptive texts, nullable release, update and expiry
 * dates that may each be absent, and a data service URL such as the base URL followed by
 * city/Parks.
 */
namespace OpenData.Tools.Data
{
    using System;

    public class EntitySetSummary
    {
        public string EntitySetName { get; set; }

        public string EntitySet { get; set; }

        public string Category { get; set; }

        public string Source { get; set; }

        public string Description { get; set; }

        public string Keywords { get; set; }

        public string Links { get; set; }

        public string EntityKind { get; set; }

        public DateTime? ExpiredDate { get; set; }

        public DateTime? ReleaseDate { get; set; }

        public DateTime? LastUpdateDate { get; set; }

        public string UpdateFrequency { get; set; }

        public string GeographicCoverage { get; set; }

        public string DataServiceUrl { get; set; }
    }
}
