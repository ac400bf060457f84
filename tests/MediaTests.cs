/*
 * Tests of media helpers: duration and remote thumbnails from a served MP4, scaled thumbnails of a
 * local file, and the size of a remote file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using VD.Core.Video.Impl;
using VD.Core.Video.Mp4Parser;
using VD.Core.VideoConversion;
using Xunit;

namespace VDownloader.Tests
{
    public class MediaTests : TestBase
    {
        /// <summary>
        /// Checks the file count, checks that each file starts with the two bytes FF D8 of a JPEG,
        /// checks that the paths are exactly the sorted files matching pattern, then deletes them
        /// so the next call starts clean.
        /// </summary>
        private static void AssertJpegs(int count, string[] paths, string pattern)
        {
            Assert.Equal(count, paths.Length);
            Assert.All(paths, path => Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2)));
            Assert.Equal(paths, Directory.GetFiles(Path.GetDirectoryName(pattern), Path.GetFileName(pattern)).OrderBy(p => p));
            Array.ForEach(paths, File.Delete);
        }

        [Fact]
        public void RemoteMp4GivesItsDurationAndOneThumbnailASecond()
        {
            string url = Server.Add("clip.mp4", Clip, "video/mp4");
            MP4Parser parser = new MP4Parser();
            Mp4File mp4File = parser.GetMp4File(url);
            Assert.InRange(mp4File.Seconds, 4.9, 5.1);

            string pattern;
            // Seconds 1 to 3 of the 5 second clip give three thumbnails.
            AssertJpegs(3, parser.GetRemoteThumbnails(url, 1, 3, mp4File, out pattern), pattern);
            // Only the seconds inside the duration.
            AssertJpegs(2, parser.GetRemoteThumbnails(url, 3, 30, mp4File, out pattern), pattern);
            // An HTML page is not read as MP4 and gives null.
            Assert.Null(parser.GetMp4File(Server.Add("page.html", "<html></html>", "text/html")));
        }

        [Fact]
        public void LocalFileGivesOneScaledThumbnailASecond()
        {
            string file = Path.Combine(Folder, "clip.mp4");
            File.WriteAllBytes(file, Clip);
            FFmpegUtility.VideoStreamInfo info;
            string pattern;
            // One 80 by 60 thumbnail for each second of the 5 second local clip.
            string[] paths = new FFmpegUtility().GetThumbnailBitmaps(file, new Size(80, 60), out info, out pattern, true);
            AssertJpegs(5, paths, pattern);
        }

        [Fact]
        public void RemoteFileSizeComesFromHead()
        {
            Assert.Equal(Clip.Length, BaseVideoDownloader.GetRemoteFileSize(Server.Add("clip.mp4", Clip, "video/mp4")));
            // A file the server does not have gives a size of 0.
            Assert.Equal(0, BaseVideoDownloader.GetRemoteFileSize(Server.Url + "gone.mp4"));
        }
    }
}
