/*
 * Reads a URL into an InitialResourceInfo for direct links. A URL whose path extension parses as a
 * VideoStreamTypes member becomes one mirror, sized by a HEAD request and, for MP4, timed from the
 * header that MP4Parser reads. Any other URL is fetched as HTML and titled from its title tag, and
 * each media file the page links to or embeds becomes a mirror. The static helpers for extensions,
 * titles, sizes and links are shared, and DownloadTask uses GetFileFormat to name and compare its
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using VD.Core.Video.Mp4Parser;

namespace VD.Core.Video.Impl
{
    /// <summary>
    /// The downloader for direct links: a media URL is one mirror; an HTML page gives one mirror
    /// per media link in it.
    /// </summary>
    public class BaseVideoDownloader
    {
        /// <summary>
        /// Compared with the lower-case, dot-led extension that Extension returns.
        /// </summary>
        private static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".aac", ".ogg", ".wav" };
        /// <summary>
        /// Captures quoted href and src values; a value holding '#' doesn't match at all.
        /// </summary>
        private static readonly Regex LinkPattern = new Regex(@"\b(?:href|src)\s*=\s*[""']([^""'#]+)[""']", RegexOptions.IgnoreCase);
        /// <summary>
        /// Singleline lets the title span lines; the lazy group stops at the first closing tag.
        /// </summary>
        private static readonly Regex TitlePattern = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The direct-link downloader reads every URL the same way, whatever the flags say.
        /// </summary>
        public virtual InitialResourceInfo GetInitialResourceInfo(ResourceLocation location, bool retry, bool onlyMirrors, bool noCache, bool fetchSize)
        {
            InitialResourceInfo info = new InitialResourceInfo
            {
                OriginalURL = location.URL,
                MappedUrl = new MappedUrl { Url = location.URL },
                Mirrors = new List<ResourceLocation>()
            };
            if (IsMediaUrl(location.URL))
            {
                ResourceLocation mirror = CreateMirror(location.URL);
                // The size comes from a HEAD request and is 0 when unknown.
                mirror.FileSizeLong = GetRemoteFileSize(location.URL);
                info.Title = TitleFromUrl(location.URL);
                info.Mirrors.Add(mirror);
                // Only MP4 streams get a duration, read from the remote header.
                if (mirror.StreamType == VideoStreamTypes.MP4)
                {
                    Mp4File mp4File = new MP4Parser().GetMp4File(location.URL);
                    if (mp4File != null)
                        info.Duration = TimeSpan.FromSeconds((int)mp4File.Seconds).ToString("hh\\:mm\\:ss");
                }
            }
            else
            {
                // A URL without a media extension is read as a page.
                string html = DownloadString(location.URL);
                Match title = TitlePattern.Match(html);
                // Without a title tag the page's file name serves, as for media URLs.
                info.Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : TitleFromUrl(location.URL);
                foreach (string link in FindMediaLinks(location.URL, html))
                    info.Mirrors.Add(CreateMirror(link));
            }
            return info;
        }

        /// <summary>
        /// The ".mp4"-style extension of the first mirror (of the mapped URL when there is none).
        /// </summary>
        public static string GetFileFormat(MappedUrl mappedUrl, ResourceLocation[] mirrors)
        {
            ResourceLocation first = mirrors != null ? mirrors.FirstOrDefault() : null;
            string extension = Extension(first != null ? first.URL : (mappedUrl != null ? mappedUrl.Url : null));
            if (extension.Length == 0 && first != null && first.StreamType.HasValue)
                extension = "." + first.StreamType.Value.ToString().ToLowerInvariant();
            return extension.Length == 0 ? ".mp4" : extension;
        }

        /// <summary>
        /// The Content-Length of the URL by a HEAD request; 0 when unknown.
        /// </summary>
        public static long GetRemoteFileSize(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "HEAD";
                using (WebResponse response = request.GetResponse())
                    return Math.Max(0, response.ContentLength);
            }
            catch (Exception)
            {
                // Any failure, including a refused HEAD request, counts as an unknown size.
                return 0;
            }
        }

        public static bool IsMediaUrl(string url)
        {
            VideoStreamTypes type;
            string extension = Extension(url);
            // A bare "." doesn't count; the comparison ignores case, and Enum.TryParse also
            // accepts numeric text, so an all-digit extension passes too.
            return extension.Length > 1 && Enum.TryParse(extension.Substring(1), true, out type);
        }

        public static string TitleFromUrl(string url)
        {
            // The path stays escaped in AbsolutePath, so "/My%20Clip.mp4" becomes "My Clip"; a
            // relative URL makes the Uri constructor throw.
            return Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath));
        }

        public static string DownloadString(string url)
        {
            // The page is decoded as UTF-8 whatever the server declares.
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(url);
        }

        /// <summary>
        /// The absolute URLs of the media files that the page links to or embeds.
        /// </summary>
        public static List<string> FindMediaLinks(string pageUrl, string html)
        {
            Uri page = new Uri(pageUrl);
            // Relative links are resolved against the page, and Distinct drops repeats while
            // keeping their first order.
            return LinkPattern.Matches(html).Cast<Match>()
                .Select(m => new Uri(page, WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri)
                .Where(IsMediaUrl).Distinct().ToList();
        }

        private static ResourceLocation CreateMirror(string url)
        {
            string extension = Extension(url);
            VideoStreamTypes type;
            // Callers pass only URLs that IsMediaUrl accepts, so the extension has at least two
            // characters; an unparsed type keeps the enum's default.
            Enum.TryParse(extension.Substring(1), true, out type);
            return new ResourceLocation(url)
            {
                ProtocolProviderType = typeof(BaseVideoDownloader).AssemblyQualifiedName,
                RawStreamType = extension.Substring(1),
                StreamType = type,
                AudioOnly = AudioExtensions.Contains(extension)
            };
        }

        private static string Extension(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url;
            return Path.GetExtension(path).ToLowerInvariant();
        }
    }
}
