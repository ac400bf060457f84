/*
 * Test scaffolding. TestServer serves byte arrays that tests add, over HTTP on a free loopback
 * port. TestBase gives each test its own server and a new temporary default folder, and on Dispose
 * puts the default directory and the settings and feeds files back. Parallel runs are turned off
 * for the assembly because the tests change the shared ApplicationSettings.Instance and
 * TaskManager. It also holds helpers that run ffmpeg, wait for a download task and build RSS text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VD.Core.Settings;
using VD.Core.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VDownloader.Tests
{
    /// <summary>
    /// A web server on 127.0.0.1 with the files a test adds; it honours Range and counts requests.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps a path, without its leading slash, to the body and content type to serve.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tuple<byte[], string>> files = new ConcurrentDictionary<string, Tuple<byte[], string>>();
        /// <summary>
        /// Counts requests per path, including those answered with 404.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();

        public TestServer()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Requests are accepted on a background thread, so the server never keeps the test
            // process alive.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public string Add(string path, byte[] body, string type)
        {
            // Adding the same path again replaces its body and type.
            files[path] = Tuple.Create(body, type);
            return Url + path;
        }

        public string Add(string path, string text, string type)
        {
            return Add(path, Encoding.UTF8.GetBytes(text), type);
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Each request is served on the thread pool, so a slow response does not hold up
                // the next accept.
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            // Paths are matched in the same form Add stores them, without the leading slash.
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            Hits.AddOrUpdate(path, 1, (key, count) => count + 1);
            try
            {
                Tuple<byte[], string> file;
                if (!files.TryGetValue(path, out file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] body = file.Item1;
                // Without a Range header the whole body is sent with the default status 200.
                long from = 0, to = body.Length - 1;
                // Only one "bytes=from-" or "bytes=from-to" range is understood; on a 100 byte
                // body "bytes=10-" gives 10-99, and "bytes=10-500" is capped to 10-99.
                Match range = Regex.Match(context.Request.Headers["Range"] ?? string.Empty, @"bytes=(\d+)-(\d*)");
                if (range.Success)
                {
                    from = long.Parse(range.Groups[1].Value);
                    if (range.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(range.Groups[2].Value));
                    // A start past the end, such as "bytes=100-" on a 100 byte body (to is 99),
                    // answers 416.
                    if (from > to)
                    {
                        response.StatusCode = 416;
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
                }
                response.ContentType = file.Item2;
                // The length is set for HEAD as well, so a HEAD request reports the size without
                // sending the body.
                response.ContentLength64 = to - from + 1;
                if (context.Request.HttpMethod != "HEAD")
                    response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
            }
            catch (Exception) { }
            finally { response.Close(); }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which stops the accept loop.
            listener.Close();
        }
    }

    /// <summary>
    /// Each test runs with a server, an empty temporary DefaultDirectory, and the settings and
    /// feeds files put back as they were afterwards.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        private static byte[] clip;
        /// <summary>
        /// Field initializers run before the constructor body, so these copies are taken before the
        /// test changes anything; null means the file did not exist.
        /// </summary>
        private readonly byte[] settingsFile = Backup(ApplicationSettings.FilePath);
        private readonly byte[] feedsFile = Backup(ApplicationSettings.FeedsFilePath);
        private readonly string defaultDirectory = ApplicationSettings.Instance.DefaultDirectory;
        protected readonly TestServer Server = new TestServer();
        /// <summary>
        /// A unique folder per test, so file checks see only that test's files.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "vd_test_" + Guid.NewGuid().ToString("N"));

        protected TestBase()
        {
            Directory.CreateDirectory(Folder);
            // The code under test saves into DefaultDirectory, so pointing it here keeps the
            // output inside the test folder.
            ApplicationSettings.Instance.DefaultDirectory = Folder;
        }

        /// <summary>
        /// A 5 second MP4 clip with sound, made by ffmpeg.
        /// </summary>
        protected static byte[] Clip
        {
            get
            {
                // Built once per process and shared by all tests; later calls return the cached
                // bytes.
                if (clip != null) return clip;
                string path = Path.Combine(Path.GetTempPath(), "vd_clip_" + Guid.NewGuid().ToString("N") + ".mp4");
                // ffmpeg's lavfi sources make a 160x120 test pattern at 10 frames a second and a
                // sine tone, both 5 seconds long.
                Assert.Equal(0, FFmpeg("-f lavfi -i testsrc=duration=5:size=160x120:rate=10 -f lavfi -i sine=duration=5 -c:v mpeg4 -c:a aac -shortest \"" + path + "\""));
                clip = File.ReadAllBytes(path);
                File.Delete(path);
                return clip;
            }
        }

        protected static int FFmpeg(string arguments)
        {
            // -y overwrites outputs without asking and -nostdin keeps ffmpeg from waiting on the
            // console; the exit code is returned, 0 on success.
            using (Process process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -y " + arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        protected static void WaitForEnd(DownloadTask task)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms until Completed or Error and gives up silently after 120 seconds,
            // leaving the caller's checks on Status to catch a timeout.
            while (task.Status != DownloadStatus.Completed && task.Status != DownloadStatus.Error && watch.Elapsed.TotalSeconds < 120)
                Thread.Sleep(50);
        }

        protected static string Rss(params string[] items)
        {
            return "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Feed</title>" + string.Concat(items) + "</channel></rss>";
        }

        protected static string RssItem(string title, string url, DateTime published)
        {
            // The "r" format writes the RFC 1123 date that RSS pubDate uses; the title is not
            // escaped, so titles must be plain text.
            return "<item><title>" + title + "</title><link>" + url + "</link><description>About\n" + title + "</description><pubDate>" + published.ToString("r") + "</pubDate></item>";
        }

        private static byte[] Backup(string path)
        {
            // Null marks a file that did not exist, which Restore then deletes.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static void Restore(string path, byte[] content)
        {
            if (content != null) File.WriteAllBytes(path, content);
            else if (File.Exists(path)) File.Delete(path);
        }

        public void Dispose()
        {
            Server.Dispose();
            ApplicationSettings.Instance.DefaultDirectory = defaultDirectory;
            Restore(ApplicationSettings.FilePath, settingsFile);
            Restore(ApplicationSettings.FeedsFilePath, feedsFile);
            // An IOException, such as from a file still held open, is ignored and leaves the
            // folder behind.
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        }
    }
}
