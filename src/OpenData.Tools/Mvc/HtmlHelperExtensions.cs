/*
 * Helpers for showing plain text as HTML: one encodes the text and turns line breaks into break
 * tags, the other wraps http, https and ftp URLs in links that open a new window.
 */
namespace System.Web.Mvc.Html
{
    using System.Linq;
    using System.Text.RegularExpressions;

    public static class HtmlHelperExtensions
    {
        public static MvcHtmlString Nl2Br(this HtmlHelper helper, string content)
        {
            // Encoding runs first so the inserted tags stay markup; \r\n is replaced before \n so
            // a Windows line end gives one break, not two.
            return new MvcHtmlString(helper.Encode(content).Replace("\r\n", "<br />").Replace("\n", "<br />"));
        }

        public static string TransformHyperLink(this HtmlHelper helper, string content)
        {
            var regex = new Regex(@"(http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?");
            if (regex.IsMatch(content))
            {
                var matches = regex.Matches(content);
                // Replaces matches from last to first so each longer insertion leaves the indices
                // of earlier matches unchanged.
                foreach (Match match in matches.Cast<Match>().Reverse())
                {
                    content = content.Remove(match.Index, match.Length).Insert(match.Index, string.Format(@"<a href=""{0}"" target=""_blank"">{0}</a>", match.Groups[0]));
                }
            }

            return content;
        }
    }
}
