using VD.Core.Video;

namespace VD.Core
{
    /// <summary>
    /// One output profile, as listed in Profiles.xml.
    /// </summary>
    public class VideoConversionProfile
    {
        public string Identity { get; set; }

        public string Name { get; set; }

        public string Group { get; set; }

        /// <summary>
        /// The output extension, with its dot (".mp4").
        /// </summary>
        public string FileFormat { get; set; }

        public bool TryOriginal { get; set; }

        /// <summary>
        /// A VideoQuality value, in lines of height.
        /// </summary>
        public int PreferedQuality { get; set; }

        public VideoStreamTypes? PreferedStreamType { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// In kbit/s.
        /// </summary>
        public int VideoBitrate { get; set; }

        public string AudioCodec { get; set; }

        public int SampleRate { get; set; }

        /// <summary>
        /// In kbit/s.
        /// </summary>
        public int AudioBitrate { get; set; }

        public string FeedFileNameFormat { get; set; }

        /// <summary>
        /// Where the cut starts, "hh:mm:ss"; empty for no cut.
        /// </summary>
        public string InitTimeline { get; set; }

        /// <summary>
        /// The length of the cut, "hh:mm:ss"; empty for no cut.
        /// </summary>
        public string DurationTimeline { get; set; }

        public VideoConversionProfile Clone()
        {
            return (VideoConversionProfile)MemberwiseClone();
        }
    }
}
