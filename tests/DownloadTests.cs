/*
 * End-to-end download tests against the local TestServer. Most tests queue a flash download
 * through a DownloadTabViewModel, wait for its task to finish, then check the status, the saved
 * files, the ffmpeg conversion and the row's display columns. Other tests run a DownloadTask
 * directly with a chosen mirror, read the initial resource info of a media URL and of an HTML
 * page, and step the tab's next and previous selection commands. The tests call ffmpeg and ffprobe
 * as processes, so both must be on the path.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using VD.Core;
using VD.Core.Tasks;
using VD.Core.Utils;
using VD.Core.Video;
using VD.Core.Video.Impl;
using VD.Core.VideoConversion;
using VDownloader.UI.ViewModel;
using Xunit;

namespace VDownloader.Tests
{
    public class DownloadTests : TestBase
    {
        /// <summary>
        /// Queues one flash download of url with the given profile through a new tab and returns
        /// the row it added once its task has completed, failed or timed out.
        /// </summary>
        private DownloadTaskViewModel FlashDownload(string url, string profileId)
        {
            DownloadTabViewModel panel = new DownloadTabViewModel { URL = url };
            panel.ConversionProfile = ConversionProfileManager.Instance.FindById(profileId);
            // The tab can already hold rows from earlier tests, so the count taken before the
            // action picks out the one new row.
            int before = panel.Tasks.Count;
            panel.ExecuteSelectMainActionCommand(MainActionOptions.FLASH_DOWNLOAD);
            // Single fails the test if the action added no row or more than one.
            DownloadTaskViewModel row = panel.Tasks.Skip(before).Single();
            WaitForEnd(row.Task);
            return row;
        }

        [Fact]
        public void FlashDownloadSavesTheServedFileInTheDefaultFolder()
        {
            DownloadTaskViewModel row = FlashDownload(Server.Add("media/clip.mp4", Clip, "video/mp4"), ConversionProfileManager.DEFAULT_PROFILE_ID);
            Assert.Equal(DownloadStatus.Completed, row.Task.Status);
            // The file is saved under the URL's file name in the folder TestBase made the default,
            // byte for byte the served clip.
            Assert.Equal(Clip, File.ReadAllBytes(Path.Combine(Folder, "clip.mp4")));
        }

        [Fact]
        public void Mp3ProfileConvertsTheDownloadToPlayableMp3()
        {
            DownloadTaskViewModel row = FlashDownload(Server.Add("clip.mp4", Clip, "video/mp4"), "Audio_MP3");
            Assert.Equal(DownloadStatus.Completed, row.Task.Status);
            // Only clip.mp3 is expected in the folder, so the downloaded mp4 must be gone after
            // the conversion.
            Assert.Equal(new[] { "clip.mp3" }, Directory.GetFiles(Folder).Select(Path.GetFileName));
            // Decoding the whole file into ffmpeg's null output exits with 0 only if the mp3 can
            // be read.
            Assert.Equal(0, FFmpeg("-i \"" + Path.Combine(Folder, "clip.mp3") + "\" -f null -"));
        }

        [Fact]
        public void MissingFileEndsInError()
        {
            // gone.mp4 was never added, so the server answers 404 and that code is expected in the
            // row's Help text.
            DownloadTaskViewModel row = FlashDownload(Server.Url + "gone.mp4", ConversionProfileManager.DEFAULT_PROFILE_ID);
            Assert.Equal(DownloadStatus.Error, row.Task.Status);
            Assert.Contains("404", row.Help);
        }

        [Fact]
        public void FinishedTaskShowsItsColumns()
        {
            DownloadTaskViewModel row = FlashDownload(Server.Add("clip.mp4", Clip, "video/mp4"), "MP4_720p");
            Assert.Equal(DownloadStatus.Completed, row.Icon);
            // The new task is the last in the manager, so an index equal to the task count means
            // the index is counted from 1.
            Assert.Equal(TaskManager.Instance.Tasks.Count, row.PriorityIndex);
            Assert.Null(row.Help);
            Assert.Equal("clip", row.Video);
            Assert.Equal(100, row.Progress);
            Assert.Equal("Completed", row.StatusInfo);
            Assert.Equal(Clip.Length, row.OriginalFileSize);
            // The 5 second clip shows as 00:00:05.
            Assert.Equal("00:00:05", row.VideoLength);
            Assert.Equal(".mp4", row.OutputFormat);
            Assert.Equal("clip.mp4", row.FileName);
            Assert.Equal(Folder, row.FolderPath);
            Assert.Equal(Path.Combine(Folder, "clip.mp4"), row.FilePath);
            // Clip is 160x120, yet the row reports 1280x720, so the MP4_720p profile is expected
            // to rescale; ffprobe below reads the same size from the saved file.
            Assert.Equal(new object[] { 2500, 1280, 720, "aac", 44100, 128 }, new object[] { row.VideoBitrate, row.Width, row.Height, row.AudioCodec, row.SampleRate, row.AudioBitrate });
            // Selecting stream v:0 with csv=p=0 prints only "width,height" for the first video
            // stream.
            ProcessStartInfo probe = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + row.FilePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(probe))
                Assert.Equal("1280,720", process.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void ChosenMirrorIsTheOneDownloaded()
        {
            Server.Add("a.mp4", new byte[] { 1, 2, 3 }, "video/mp4");
            Server.Add("b.mp4", new byte[] { 4, 5, 6, 7 }, "video/mp4");
            // The page links to both files, and its title "Two" becomes the saved file name.
            string page = Server.Add("page.html", "<html><head><title>Two</title></head><body><a href=\"a.mp4\">a</a><a href=\"b.mp4\">b</a></body></html>", "text/html");
            // Setting Mirror before Run makes the task fetch b.mp4, although a.mp4 comes first on
            // the page.
            DownloadTask task = new DownloadTask(page, ConversionProfileManager.Instance.FindById(ConversionProfileManager.DEFAULT_PROFILE_ID)) { Folder = Folder, Mirror = new ResourceLocation(Server.Url + "b.mp4") };
            task.Run();
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(Path.Combine(Folder, "Two.mp4")));
        }

        [Fact]
        public void InfoOfAMediaUrlAndOfAPageWithMediaLinks()
        {
            // The %20 in the path is expected to come back as a space in the title.
            string clipUrl = Server.Add("v/My%20clip.mp4", Clip, "video/mp4");
            InitialResourceInfo media = new BaseVideoDownloader().GetInitialResourceInfo(new ResourceLocation(clipUrl), false, false, false, true);
            ResourceLocation mirror = media.Mirrors.Single();
            Assert.Equal("My clip", media.Title);
            Assert.Equal(5, media.DurationInSeconds);
            // The media URL gives one mirror for itself: MP4, not audio-only, with the full size
            // of the clip.
            Assert.Equal(new object[] { clipUrl, VideoStreamTypes.MP4, false, (long)Clip.Length }, new object[] { mirror.URL, mirror.StreamType, mirror.AudioOnly, mirror.FileSizeLong });

            // The page has a video link, an audio tag with an absolute src and a link to another
            // page; only the two media become mirrors, in page order, and the &amp; in the title
            // is decoded.
            string page = Server.Add("page.html", "<html><head><title>Two &amp; more</title></head><body><a href=\"v/a.webm\">a</a><audio src='" + Server.Url + "b.mp3'></audio><a href=\"other.html\">x</a></body></html>", "text/html");
            InitialResourceInfo info = new BaseVideoDownloader().GetInitialResourceInfo(new ResourceLocation(page), false, false, false, true);
            Assert.Equal("Two & more", info.Title);
            Assert.Equal(new[] { Server.Url + "v/a.webm", Server.Url + "b.mp3" }, info.Mirrors.Select(m => m.URL));
            // The .mp3 from the audio tag is marked audio-only and the .webm is not.
            Assert.Equal(new[] { false, true }, info.Mirrors.Select(m => m.AudioOnly));
        }

        [Fact]
        public void SelectNextAndDeselectPreviousFollowTheListOrder()
        {
            // The two tasks go into the shared manager before the tab is built, so they are its
            // last two rows.
            TaskManager.Instance.AddTask(new DownloadTask("first", ConversionProfileManager.Instance.FindById("MP4_720p")));
            TaskManager.Instance.AddTask(new DownloadTask("second", ConversionProfileManager.Instance.FindById("MP4_720p")));
            DownloadTabViewModel panel = new DownloadTabViewModel();
            // With nothing selected, select-next picks the first row.
            panel.ExecuteSelectNextCommand(null);
            Assert.Equal(new[] { panel.Tasks[0] }, panel.SelectedTasks);
            panel.SelectedTasks[0] = panel.Tasks[panel.Tasks.Count - 2];
            // Select-next adds the row after the last selected one and keeps the earlier
            // selection.
            panel.ExecuteSelectNextCommand(null);
            Assert.Equal(new[] { panel.Tasks[panel.Tasks.Count - 2], panel.Tasks[panel.Tasks.Count - 1] }, panel.SelectedTasks);
            // At the last row there is no next row, so the selection stays at two.
            panel.ExecuteSelectNextCommand(null);
            Assert.Equal(2, panel.SelectedTasks.Count);
            // Deselect-previous drops the last row of the selection and keeps the one before it.
            panel.ExecuteDeselectPreviousCommand(null);
            Assert.Equal(new[] { panel.Tasks[panel.Tasks.Count - 2] }, panel.SelectedTasks);
        }
    }
}
