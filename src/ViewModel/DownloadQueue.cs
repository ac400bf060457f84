using System;
using VD.Core;
using VD.Core.Instrumentation;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.Video.Search;
using VDownloader.UI.View;

namespace VDownloader.UI.ViewModel
{
    /// <summary>
    /// Queues downloads for every panel: "download" asks where with the Save-as dialog, "flash"
    /// goes straight into the default folder; a feed (playlist or channel) queues each of its
    /// items as a flash download.
    /// </summary>
    public static class DownloadQueue
    {
        public static void Enqueue(string url, VideoConversionProfile profile, string action, bool isFeed)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (isFeed)
            {
                try
                {
                    foreach (FeedItemInfo item in FeedReader.Read(url))
                        Enqueue(item.Url, profile, "flash", false);
                }
                catch (Exception e)
                {
                    Logger.Instance.Trace(e.Message);
                }
                return;
            }
            DownloadTask task = new DownloadTask(url, profile.Clone()) { Folder = ApplicationSettings.Instance.DefaultDirectory };
            if (action == "download" && !AskSaveAs(task)) return;
            TaskManager.Instance.AddTask(task);
        }

        /// <summary>
        /// Shows the Save-as dialog; on OK the task takes its name, folder, cut and chosen stream.
        /// </summary>
        private static bool AskSaveAs(DownloadTask task)
        {
            SaveVideo window = new SaveVideo();
            SaveVideoViewModel dialog = new SaveVideoViewModel(window, task.Profile, task.Url);
            window.DataContext = dialog;
            if (window.ShowDialog() != true) return false;
            task.FileName = dialog.FileName;
            task.Folder = dialog.SaveFolder;
            if (dialog.ManualMirrorSelection && dialog.ManuallySelectedMirror != null)
                task.Mirror = dialog.ManuallySelectedMirror;
            if (dialog.IsRanged)
            {
                task.Profile.InitTimeline = dialog.InitTimeline;
                task.Profile.DurationTimeline = dialog.EndTimeline;
            }
            return true;
        }
    }
}
