/*
 * Models one download job whose visible state (title, length, size, progress, ETA, status, error)
 * raises PropertyChanged through Set as Run advances, so a bound view follows it. TaskManager
 * starts Run on a thread-pool task, so these notifications come from that thread. Run resolves the
 * URL's handler, reads the video info, picks the chosen or first suitable mirror, names the file
 * and downloads it with progress. When conversion is needed it downloads to a .part file, passes
 * it to FFmpegUtility and deletes it. Any exception ends the run in Error with its message instead
 * of escaping.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using VD.Core.Video;
using VD.Core.Video.Impl;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    public enum DownloadStatus
    {
        Waiting,
        Downloading,
        Converting,
        Completed,
        Error
    }

    /// <summary>
    /// One download: it finds the URL's handler and info, downloads the chosen or best suitable mirror,
    /// then converts and cuts it with ffmpeg when the profile doesn't keep the original or asks for a cut.
    /// </summary>
    public class DownloadTask : INotifyPropertyChanged
    {
        private string fileName;
        private string title;
        private string videoLength;
        private long fileSize;
        private double progress;
        private string eta;
        private DownloadStatus status;
        private string errorText;

        public DownloadTask(string url, VideoConversionProfile profile)
        {
            Url = url;
            Profile = profile;
            // Local time, not UTC.
            Created = DateTime.Now;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Url { get; private set; }

        /// <summary>
        /// The task's own copy of the output profile.
        /// </summary>
        public VideoConversionProfile Profile { get; private set; }

        public DateTime Created { get; private set; }

        /// <summary>
        /// Set by TaskManager to the task count plus one when the task is added.
        /// </summary>
        public int PriorityIndex { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// The stream the user chose; when it is null the best suitable mirror is downloaded.
        /// </summary>
        public ResourceLocation Mirror { get; set; }

        /// <summary>
        /// Named from the video's title and the profile's format when it is left empty.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { Set(ref fileName, value); }
        }

        public string FilePath
        {
            // A null Folder or FileName counts as empty, so the path can be read before either is
            // set.
            get { return Path.Combine(Folder ?? string.Empty, FileName ?? string.Empty); }
        }

        public string Title
        {
            get { return title; }
            private set { Set(ref title, value); }
        }

        public string VideoLength
        {
            get { return videoLength; }
            private set { Set(ref videoLength, value); }
        }

        public long FileSize
        {
            get { return fileSize; }
            private set { Set(ref fileSize, value); }
        }

        public double Progress
        {
            get { return progress; }
            private set { Set(ref progress, value); }
        }

        public string Eta
        {
            get { return eta; }
            private set { Set(ref eta, value); }
        }

        public DownloadStatus Status
        {
            get { return status; }
            private set { Set(ref status, value); }
        }

        public string ErrorText
        {
            get { return errorText; }
            private set { Set(ref errorText, value); }
        }

        public void Run()
        {
            try
            {
                VideoDownloadHandler handler = VideoDownloadExtension.GetHandlerByURL(Url);
                // Thrown here, and like every other failure in Run, caught below to set ErrorText
                // and Error.
                if (handler == null)
                    throw new VDownloaderException("No downloader reads " + Url);
                // The handler's Type is built through its parameterless constructor and must
                // derive from BaseVideoDownloader for the cast.
                BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
                // Passes retry, onlyMirrors and noCache as false and fetchSize as true.
                InitialResourceInfo info = downloader.GetInitialResourceInfo(new ResourceLocation(Url), false, false, false, true);
                Title = info.Title;
                VideoLength = info.Duration;
                // A mirror chosen by the user wins; otherwise the first one FindSuitableMirror
                // returns for the profile.
                ResourceLocation mirror = Mirror ?? ConversionProfileManager.FindSuitableMirror(info.Mirrors, Profile, false).FirstOrDefault();
                if (mirror == null)
                    throw new VDownloaderException("No suitable stream for " + Profile.Name);
                // The extension of the downloaded stream, such as ".mp4", worked out by
                // GetFileFormat from the mirror's URL.
                string downloadFormat = BaseVideoDownloader.GetFileFormat(info.MappedUrl, new[] { mirror });
                // A profile with its own format names the output in that format; otherwise the
                // download keeps its own.
                string format = string.IsNullOrEmpty(Profile.FileFormat) ? downloadFormat : Profile.FileFormat;
                if (string.IsNullOrEmpty(FileName))
                    FileName = Common.Utils.FormatFileName(info.Title) + format;
                Directory.CreateDirectory(Folder);
                // Conversion runs when the profile doesn't try the original, when the output and
                // download formats differ, or when a start or duration cut is set; for example,
                // TryOriginal with a ".mp3" profile and a ".mp4" download still converts.
                bool convert = !Profile.TryOriginal || !string.Equals(format, downloadFormat, StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrEmpty(Profile.InitTimeline) || !string.IsNullOrEmpty(Profile.DurationTimeline);
                // With conversion, the download goes beside the output: "clip.mp3" is fetched as
                // "clip.mp3.part.mp4".
                string target = convert ? FilePath + ".part" + downloadFormat : FilePath;
                Download(mirror.URL, target);
                if (convert)
                {
                    Status = DownloadStatus.Converting;
                    new FFmpegUtility().Convert(target, FilePath, Profile);
                    // Deletes the part file once Convert has returned.
                    File.Delete(target);
                }
                // Set here because Download leaves progress untouched when the length is unknown.
                Progress = 100;
                Eta = string.Empty;
                Status = DownloadStatus.Completed;
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
                Status = DownloadStatus.Error;
            }
        }

        private void Download(string url, string path)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(path))
            {
                // ContentLength is -1 when the server doesn't send it; clamping to 0 turns
                // progress and ETA off in the loop.
                long total = Math.Max(0, response.ContentLength);
                long done = 0;
                byte[] buffer = new byte[65536];
                Stopwatch watch = Stopwatch.StartNew();
                FileSize = total;
                Status = DownloadStatus.Downloading;
                // Reads until the stream returns 0 bytes.
                for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0; )
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    if (total == 0) continue;
                    Progress = 100.0 * done / total;
                    // Average bytes per second since the start; the 0.001 s floor keeps the first
                    // chunk from dividing by zero. For example, 10 MB of 50 MB after 5 s is 2
                    // MB/s, so the ETA is 20 s, shown as "00:00:20".
                    double rate = done / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    Eta = TimeSpan.FromSeconds((int)((total - done) / rate)).ToString();
                }
            }
        }

        /// <summary>
        /// Raises the event even when the value hasn't changed; the compiler fills name with the
        /// calling property's name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
