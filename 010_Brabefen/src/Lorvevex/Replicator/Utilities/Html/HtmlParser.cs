using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Lorvevex.Replicator.Utilities.Html
{
    /// <summary>
    /// Reads the page links of an HTML fragment, such as the content of a publishing field.
    /// </summary>
    public class HtmlParser
    {
        private static readonly Regex LINK_ATTRIBUTE = new Regex(
            "\\b(?:href|src)\\s*=\\s*(?:\"(?<url>[^\"]*)\"|'(?<url>[^']*)'|(?<url>[^\\s>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly string _html;

        public HtmlParser(string Html)
        {
            _html = Html ?? string.Empty;
        }

        /// <summary>
        /// The values of the href and src attributes, each once, in the order found. Anchors
        /// within the page and script, mail and phone links are left out.
        /// </summary>
        public ArrayList GetPageUrls()
        {
            ArrayList urls = new ArrayList();
            foreach (Match match in LINK_ATTRIBUTE.Matches(_html))
            {
                string url = match.Groups["url"].Value.Trim();
                if (url.Length == 0 || url.StartsWith("#")
                    || url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!urls.Contains(url))
                    urls.Add(url);
            }
            return urls;
        }
    }
}
