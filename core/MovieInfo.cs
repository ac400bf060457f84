using System;

namespace VD.Core
{
    /// <summary>
    /// A search result: a video, or a playlist or channel (IsGroup) whose Url is its feed.
    /// </summary>
    public class MovieInfo
    {
        public string Title { get; set; }

        public string Url { get; set; }

        public string Duration { get; set; }

        public string Description { get; set; }

        public DateTime? DateAdded { get; set; }

        public bool IsGroup { get; set; }

        public bool IsUser { get; set; }

        /// <summary>
        /// How the group is followed; null while it isn't.
        /// </summary>
        public Feed Feed { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }

    public class FeedItemInfo
    {
        public string Title { get; set; }

        public string Url { get; set; }

        public string Duration { get; set; }

        public DateTime Published { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// The follow settings of a group. The three modes exclude each other: Auto-Download implies
    /// Auto-Refresh, Disabled clears both, and either auto mode clears Disabled.
    /// </summary>
    public class Feed
    {
        private bool autoUpdate = true;
        private bool autoDownload;
        private bool disabled;

        public bool AutoUpdate
        {
            get { return autoUpdate; }
            set
            {
                autoUpdate = value;
                if (value) disabled = false;
                else autoDownload = false;
            }
        }

        public bool AutoDownload
        {
            get { return autoDownload; }
            set
            {
                autoDownload = value;
                if (value)
                {
                    autoUpdate = true;
                    disabled = false;
                }
            }
        }

        public bool Disabled
        {
            get { return disabled; }
            set
            {
                disabled = value;
                if (value) autoUpdate = autoDownload = false;
            }
        }

        /// <summary>
        /// When the feed was last read (UTC).
        /// </summary>
        public DateTime? LastChecked { get; set; }
    }
}
