/*
 * Formats a count of seconds as hours, minutes and seconds; whole days drop out, so 90000 gives
 * "01:00:00".
 */
using System;

namespace VDownloader.UI.utils.converters
{
    public class SecondsToTimeConverter
    {
        /// <summary>
        /// 75 gives "00:01:15".
        /// </summary>
        public string ConvertRunTime(double seconds)
        {
            return TimeSpan.FromSeconds(seconds).ToString("hh\\:mm\\:ss");
        }
    }
}
