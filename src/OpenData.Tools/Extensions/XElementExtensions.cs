/*
 * Reads a child element leniently, found by its unqualified name. A missing child reads as an
 * empty string, and TryGetDate parses the text with the invariant culture, giving null when it is
 * missing or unparsable.
 */
namespace OpenData.Tools.Extensions
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;

    public static class XElementExtensions
    {
        public static string TryGetElementValue(this XElement element, string name)
        {
            var child = element.Element(name);
            return child == null ? string.Empty : child.Value;
        }

        public static DateTime? TryGetDate(this XElement element, string name)
        {
            DateTime date;
            return DateTime.TryParse(element.TryGetElementValue(name), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
        }
    }
}
