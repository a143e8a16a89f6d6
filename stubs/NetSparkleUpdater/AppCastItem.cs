// Stand-in for NetSparkleUpdater.AppCastItem (not served here): one <item> of a Sparkle appcast
// (version from sparkle:version on the enclosure or the item, download link from the enclosure's url).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        static readonly XNamespace sparkle_ns = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        public string Version { get; set; }

        public string DownloadLink { get; set; }

        // the enclosure's length in bytes, 0 when the appcast gives none
        internal long Length { get; set; }

        internal static List<AppCastItem> Parse(string xml, Uri appcast_uri)
        {
            return XDocument.Parse(xml).Descendants("item").Select(item =>
            {
                var enclosure = item.Element("enclosure");
                string url = (string)enclosure?.Attribute("url");
                return new AppCastItem
                {
                    Version = (string)enclosure?.Attribute(sparkle_ns + "version") ?? (string)item.Element(sparkle_ns + "version"),
                    DownloadLink = url == null ? null : new Uri(appcast_uri, url).ToString(),
                    Length = (long?)enclosure?.Attribute("length") ?? 0,
                };
            }).ToList();
        }
    }
}
