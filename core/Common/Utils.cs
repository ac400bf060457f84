using System;
using System.Collections.Generic;
using System.Linq;
using VD.Core.Video;

namespace VD.Core.Common
{
    public static class Utils
    {
        private const string InvalidFileNameChars = "\\/:*?\"<>|";

        /// <summary>
        /// The next quality level above the given one; the top level gives itself.
        /// </summary>
        public static int NextQualityLevel(VideoQuality quality)
        {
            foreach (int level in Enum.GetValues(typeof(VideoQuality)))
            {
                if (level > (int)quality) return level;
            }
            return (int)quality;
        }

        public static void Add<T>(List<T> list, IEnumerable<T> items)
        {
            if (items != null) list.AddRange(items);
        }

        /// <summary>
        /// Drops the characters that a file name can't hold.
        /// </summary>
        public static string FormatFileName(string name)
        {
            return new string(name.Where(c => c >= ' ' && InvalidFileNameChars.IndexOf(c) < 0).ToArray()).Trim();
        }
    }

    public static class TextUtil
    {
        /// <summary>
        /// "75" gives "01:15"; an hour or more gives "01:01:15".
        /// </summary>
        public static string FormatDurationInSeconds(string seconds)
        {
            int value;
            if (!int.TryParse(seconds, out value)) return string.Empty;
            TimeSpan time = TimeSpan.FromSeconds(value);
            return time.TotalHours >= 1 ? ((int)time.TotalHours).ToString("00") + time.ToString("\\:mm\\:ss") : time.ToString("mm\\:ss");
        }

        /// <summary>
        /// The text after start up to end (to the end of text when end is absent); empty when
        /// start is absent.
        /// </summary>
        public static string JustAfter(string text, string start, string end)
        {
            int from = text.IndexOf(start, StringComparison.Ordinal);
            if (from < 0) return string.Empty;
            from += start.Length;
            int to = text.IndexOf(end, from, StringComparison.Ordinal);
            return to < 0 ? text.Substring(from) : text.Substring(from, to - from);
        }
    }
}
