/*
 * Turns a search request into MovieInfo results. The MyVideos type lists media files in the
 * default folder from the settings; every other type first downloads the page at criteria.
 * Configurable_Websites returns that page's media links, while the RSS and channel types scan it
 * for RSS/Atom link tags and return each one as a group, with channels also flagged as users.
 * FeedReader then reads the items of such a feed URL, matching elements by local name so that RSS
 * and namespaced Atom both fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VD.Core.Settings;
using VD.Core.Video.Impl;

namespace VD.Core.Video.Search
{
    public enum SearchType
    {
        Configurable_Websites,
        Configurable_Websites_RSS,
        Configurable_Websites_Channels,
        MyVideos
    }

    public static class VideoSearch
    {
        /// <summary>
        /// Matches a whole link tag that carries application/rss+xml or application/atom+xml
        /// anywhere after its name, in any case; Attribute then pulls the href and title out of the
        /// matched text.
        /// </summary>
        private static readonly Regex FeedLinkPattern = new Regex(@"<link[^>]+application/(?:rss|atom)\+xml[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>
        /// Videos: the media links of the page at criteria. Playlists and channels: the RSS/Atom
        /// feeds that page links to, as groups. MyVideos: the media files of the default folder
        /// whose name holds criteria.
        /// </summary>
        public static List<MovieInfo> Search(SearchType type, string criteria)
        {
            // A null criteria becomes empty so the file filter's IndexOf never receives null,
            // which would throw.
            if (type == SearchType.MyVideos)
                return MyVideos(criteria ?? string.Empty);
            // For every type but MyVideos, criteria is a page URL, and its HTML is fetched before
            // the type is checked further.
            string html = BaseVideoDownloader.DownloadString(criteria);
            if (type == SearchType.Configurable_Websites)
                return BaseVideoDownloader.FindMediaLinks(criteria, html).Select(url => new MovieInfo { Title = BaseVideoDownloader.TitleFromUrl(url), Url = url }).ToList();
            List<MovieInfo> feeds = new List<MovieInfo>();
            foreach (Match link in FeedLinkPattern.Matches(html))
            {
                string href = Attribute(link.Value, "href");
                // A feed tag without an href has nothing to follow, so it yields no group.
                if (href == null) continue;
                feeds.Add(new MovieInfo
                {
                    Title = Attribute(link.Value, "title") ?? href,
                    Url = new Uri(new Uri(criteria), href).AbsoluteUri,
                    IsGroup = true,
                    IsUser = type == SearchType.Configurable_Websites_Channels
                });
            }
            return feeds;
        }

        private static List<MovieInfo> MyVideos(string criteria)
        {
            string folder = ApplicationSettings.Instance.DefaultDirectory;
            // A missing folder gives an empty list instead of the exception Directory.GetFiles
            // would throw.
            if (!Directory.Exists(folder)) return new List<MovieInfo>();
            // Only the folder's top level is searched, and criteria is matched case-insensitively
            // against the file name, not the full path.
            return Directory.GetFiles(folder)
                .Where(file => BaseVideoDownloader.IsMediaUrl(file) && Path.GetFileName(file).IndexOf(criteria, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(file => new MovieInfo { Title = Path.GetFileName(file), Url = file, DateAdded = File.GetCreationTime(file) })
                .ToList();
        }

        private static string Attribute(string tag, string name)
        {
            // The value must be quoted, so an unquoted attribute gives null. The leading \b stops
            // "href" from matching inside "xhref", and entities are decoded, so title="A &amp; B"
            // gives "A & B".
            Match match = Regex.Match(tag, @"\b" + name + @"\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }
    }

    /// <summary>
    /// Reads the items of an RSS or Atom feed; an item's Url is its enclosure when it has one,
    /// else its link.
    /// </summary>
    public static class FeedReader
    {
        public static List<FeedItemInfo> Read(string url)
        {
            XDocument document = XDocument.Parse(BaseVideoDownloader.DownloadString(url));
            // Descendants finds item and entry elements at any depth, so both RSS channel items
            // and Atom entries are read.
            return document.Descendants()
                .Where(e => e.Name.LocalName == "item" || e.Name.LocalName == "entry")
                .Select(e => new FeedItemInfo
                {
                    Title = Child(e, "title"),
                    Url = ItemUrl(e),
                    Duration = Child(e, "duration"),
                    Description = Child(e, "description") ?? Child(e, "summary") ?? Child(e, "content"),
                    Published = ParseDate(Child(e, "pubDate") ?? Child(e, "published") ?? Child(e, "updated"))
                }).ToList();
        }

        private static string Child(XElement element, string name)
        {
            // Only direct children are searched, and the first match wins.
            XElement child = element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return child == null ? null : child.Value.Trim();
        }

        private static string ItemUrl(XElement item)
        {
            // Covers an RSS enclosure with a url attribute and an Atom link with rel="enclosure"
            // and an href.
            XElement enclosure = item.Elements().FirstOrDefault(e => e.Name.LocalName == "enclosure" || (e.Name.LocalName == "link" && (string)e.Attribute("rel") == "enclosure"));
            if (enclosure != null)
                return (string)enclosure.Attribute("url") ?? (string)enclosure.Attribute("href");
            XElement link = item.Elements().FirstOrDefault(e => e.Name.LocalName == "link");
            // An Atom link gives its href; an RSS link has no href, so its trimmed text is used.
            return link == null ? null : (string)link.Attribute("href") ?? link.Value.Trim();
        }

        /// <summary>
        /// The date in UTC; DateTime.MinValue when there is none.
        /// </summary>
        private static DateTime ParseDate(string text)
        {
            DateTimeOffset date;
            // Text without an offset is taken as UTC; an offset is converted to UTC. Null or
            // unparsable text gives MinValue, which is never later than any LastChecked value.
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date) ? date.UtcDateTime : DateTime.MinValue;
        }
    }
}
