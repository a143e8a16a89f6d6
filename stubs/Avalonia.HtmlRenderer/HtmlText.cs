// Stand-in for part of Avalonia.HtmlRenderer (not served here): turns HTML into the text it shows
// (head, scripts and styles dropped, blocks and <br> on their own lines, list items bulleted, entities decoded).
using System.Net;
using System.Text.RegularExpressions;

namespace Avalonia.HtmlRenderer
{
    public static class HtmlText
    {
        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";

            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<li\b[^>]*>", "\n• ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/?p|/?div|/?h[1-6]|/?ul|/?ol|/?tr|/?table|hr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            text = WebUtility.HtmlDecode(text);
            text = Regex.Replace(text, @" *\n *", "\n");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }
    }
}
