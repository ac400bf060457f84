/*
 * Exposes one download task as a list row. Every column reads live from the task or its profile,
 * with nothing cached, so a single change notification makes the bindings fetch current values.
 */
using System;
using VD.Core.Tasks;
using VDownloader.UI.utils;

namespace VDownloader.UI.ViewModel
{
    /// <summary>
    /// A row of the download list: each column's value, read from the task and its profile, and
    /// raised again as the task changes.
    /// </summary>
    public class DownloadTaskViewModel : Notifier
    {
        public DownloadTaskViewModel(DownloadTask task)
        {
            Task = task;
            // An empty property name means every property changed, so any change to the task
            // refreshes all columns. The task's event keeps this row alive for as long as the task
            // exists.
            task.PropertyChanged += (sender, e) => NotifyPropertyChanged(string.Empty);
        }

        public DownloadTask Task { get; private set; }

        public int PriorityIndex { get { return Task.PriorityIndex; } }

        public string Help { get { return Task.ErrorText; } }

        public DownloadStatus Icon { get { return Task.Status; } }

        public string Video { get { return Task.Title; } }

        public double Progress { get { return Task.Progress; } }

        public string Eta { get { return Task.Eta; } }

        /// <summary>
        /// The status enum's name, shown as text.
        /// </summary>
        public string StatusInfo { get { return Task.Status.ToString(); } }

        public long OriginalFileSize { get { return Task.FileSize; } }

        public string VideoLength { get { return Task.VideoLength; } }

        /// <summary>
        /// Task.Profile is the clone made when the task was queued, so these profile columns show
        /// that task's own settings, including any cut from the Save-as dialog.
        /// </summary>
        public string OutputFormat { get { return Task.Profile.FileFormat; } }

        public DateTime Created { get { return Task.Created; } }

        public string FileName { get { return Task.FileName; } }

        public string FolderPath { get { return Task.Folder; } }

        public string FilePath { get { return Task.FilePath; } }

        public int VideoBitrate { get { return Task.Profile.VideoBitrate; } }

        public int Width { get { return Task.Profile.Width; } }

        public int Height { get { return Task.Profile.Height; } }

        public string AudioCodec { get { return Task.Profile.AudioCodec; } }

        public int SampleRate { get { return Task.Profile.SampleRate; } }

        public int AudioBitrate { get { return Task.Profile.AudioBitrate; } }
    }
}
