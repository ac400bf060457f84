/*
 * Builds ffmpeg command lines and runs each through Run. Run starts ffmpeg from the PATH with no
 * banner, errors-only logging, no stdin and overwrite enabled, and it throws VDownloaderException
 * with ffmpeg's stderr text when the exit code is not zero. Convert builds its options from a
 * profile. The thumbnail path writes numbered JPEGs into the temp folder under a prefix unique to
 * each call, then returns whichever of them exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using VD.Core.Instrumentation;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Runs ffmpeg (from the PATH) for thumbnails and for the conversion of downloads.
    /// </summary>
    public class FFmpegUtility
    {
        public class VideoStreamInfo
        {
        }

        /// <summary>
        /// Frames of a local file, one a second from the start, 30 at most, scaled to size when
        /// scale is set, into temp JPEGs that match tempPattern.
        /// </summary>
        public string[] GetThumbnailBitmaps(string file, Size size, out VideoStreamInfo info, out string tempPattern, bool scale)
        {
            info = new VideoStreamInfo();
            return ExtractFrames(file, 0, 30, scale ? size : (Size?)null, out tempPattern);
        }

        /// <summary>
        /// Converts input into output as the profile asks: its codecs, size and bitrates, cut from
        /// InitTimeline for DurationTimeline when they are set.
        /// </summary>
        public void Convert(string input, string output, VideoConversionProfile profile)
        {
            StringBuilder arguments = new StringBuilder();
            // Placing -ss before -i makes ffmpeg seek in the input. Placing -t after -i limits the
            // output's length.
            if (!string.IsNullOrEmpty(profile.InitTimeline)) arguments.Append(" -ss " + profile.InitTimeline);
            arguments.AppendFormat(" -i \"{0}\"", input);
            if (!string.IsNullOrEmpty(profile.DurationTimeline)) arguments.Append(" -t " + profile.DurationTimeline);
            if (ConversionProfileManager.IsAudio(profile)) arguments.Append(" -vn");
            else if (profile.Width > 0 || profile.Height > 0) arguments.AppendFormat(" -vf scale={0}:{1}", profile.Width > 0 ? profile.Width : -2, profile.Height > 0 ? profile.Height : -2);
            if (profile.VideoBitrate > 0) arguments.AppendFormat(" -b:v {0}k", profile.VideoBitrate);
            if (!string.IsNullOrEmpty(profile.AudioCodec)) arguments.Append(" -c:a " + profile.AudioCodec);
            if (profile.SampleRate > 0) arguments.Append(" -ar " + profile.SampleRate);
            if (profile.AudioBitrate > 0) arguments.AppendFormat(" -b:a {0}k", profile.AudioBitrate);
            arguments.AppendFormat(" \"{0}\"", output);
            Run(arguments.ToString());
        }

        internal static string[] ExtractFrames(string input, uint startSecond, uint count, Size? size, out string tempPattern)
        {
            // The GUID in N format is 32 hex digits, which keeps the frames of concurrent calls
            // apart. tempPattern is set before the zero-count return, so callers always receive
            // it.
            string prefix = "vd_thumb_" + Guid.NewGuid().ToString("N");
            tempPattern = Path.Combine(Path.GetTempPath(), prefix + "_*.jpg");
            if (count == 0) return new string[0];
            // fps=1 takes one frame per second. The sizes are truncated to int, so 160.7 x 90
            // gives scale=160:90.
            string filter = "fps=1" + (size.HasValue ? string.Format(",scale={0}:{1}", (int)size.Value.Width, (int)size.Value.Height) : string.Empty);
            try
            {
                // -t and -frames:v both use count, so starting at 0 with 30 yields at most 30
                // files, named _001.jpg through _030.jpg.
                Run(string.Format("-ss {0} -i \"{1}\" -t {2} -vf {3} -frames:v {2} -q:v 3 \"{4}\"", startSecond, input, count, filter, Path.Combine(Path.GetTempPath(), prefix + "_%03d.jpg")));
            }
            catch (VDownloaderException e)
            {
                // A failure is only logged, so any frames written before it are still returned.
                Logger.Instance.Trace(e.Message);
            }
            // The three-digit numbering keeps name order equal to frame order for up to 999
            // frames.
            return Directory.GetFiles(Path.GetTempPath(), prefix + "_*.jpg").OrderBy(f => f).ToArray();
        }

        private static void Run(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -nostdin -y " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(start))
            {
                // stderr is read to the end before WaitForExit so a full pipe cannot stall ffmpeg
                // while this thread waits for it.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new VDownloaderException("ffmpeg: " + errors.Trim());
            }
        }
    }
}
