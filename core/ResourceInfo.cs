using System;
using System.Collections.Generic;
using VD.Core.Video;

namespace VD.Core
{
    /// <summary>
    /// One mirror of a video: a stream that can be downloaded.
    /// </summary>
    public class ResourceLocation
    {
        public ResourceLocation(string url)
        {
            URL = url;
        }

        public string URL { get; set; }

        public string ProtocolProviderType { get; set; }

        public bool AudioOnly { get; set; }

        public int Bitrate { get; set; }

        /// <summary>
        /// On the scale of VideoQuality; 0 when unknown.
        /// </summary>
        public int VideoStreamQuality { get; set; }

        public string RawStreamType { get; set; }

        public VideoStreamTypes? StreamType { get; set; }

        /// <summary>
        /// The stream that goes with this one (the audio of a video-only stream).
        /// </summary>
        public ResourceLocation RelatedResource { get; set; }

        public string FileSize { get; set; }

        public long FileSizeLong { get; set; }
    }

    public class MappedUrl
    {
        public string Url { get; set; }

        public bool IsLive { get; set; }
    }

    public class InitialResourceInfo
    {
        public string Title { get; set; }

        /// <summary>
        /// "hh:mm:ss" or "mm:ss"; null when unknown.
        /// </summary>
        public string Duration { get; set; }

        public int DurationInSeconds
        {
            get
            {
                int seconds = 0;
                foreach (string part in (Duration ?? string.Empty).Split(':'))
                {
                    int value;
                    int.TryParse(part, out value);
                    seconds = seconds * 60 + value;
                }
                return seconds;
            }
        }

        public DateTime? UploadDate { get; set; }

        public string Thumbnail { get; set; }

        public List<ResourceLocation> Mirrors { get; set; }

        public MappedUrl MappedUrl { get; set; }

        public string OriginalURL { get; set; }
    }

    public class VDownloaderException : Exception
    {
        public VDownloaderException(string message) : base(message)
        {
        }
    }
}
