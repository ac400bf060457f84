using System;
using VD.Core.Video.Impl;

namespace VD.Core.Video
{
    /// <summary>
    /// Quality levels, in lines of height.
    /// </summary>
    public enum VideoQuality
    {
        P144 = 144,
        P240 = 240,
        P360 = 360,
        P480 = 480,
        P720 = 720,
        P1080 = 1080,
        P1440 = 1440,
        P2160 = 2160
    }

    /// <summary>
    /// Stream containers, named as their file extensions.
    /// </summary>
    public enum VideoStreamTypes
    {
        MP4,
        WebM,
        FLV,
        MKV,
        MOV,
        MP3,
        M4A,
        AAC,
        OGG,
        WAV
    }

    public class VideoDownloadHandler
    {
        public string Name { get; set; }

        public string SiteName { get; set; }

        /// <summary>
        /// The BaseVideoDownloader type that reads the site.
        /// </summary>
        public Type Type { get; set; }
    }

    public static class VideoDownloadExtension
    {
        /// <summary>
        /// The direct-link handler for an http(s) URL, else null.
        /// </summary>
        public static VideoDownloadHandler GetHandlerByURL(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            return new VideoDownloadHandler { Name = "Direct", SiteName = uri.Host, Type = typeof(BaseVideoDownloader) };
        }
    }

    public class F4MResourceLocation : ResourceLocation
    {
        public F4MResourceLocation(string url) : base(url)
        {
        }
    }

    public class RtmpResourceLocation : ResourceLocation
    {
        public RtmpResourceLocation(string url) : base(url)
        {
        }
    }
}
