/*
 * Plain data holder for a map view: container and entity set names plus KML and JSON URL strings.
 */
using System.Web;

namespace OpenData.Front.Models
{
    public class BrowseMapViewModel
    {
        public string Container { get; set; }
        public string EntitySet { get; set; }
        public string KmlUrl { get; set; }
        public string JsonUrl { get; set; }
    }
}
