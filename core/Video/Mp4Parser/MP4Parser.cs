/*
 * Reads an MP4's length over HTTP without downloading the file. GetMp4File walks the top-level
 * boxes with range requests, fetches the moov box whole, and ReadMovieHeader takes the time scale
 * and duration from its mvhd child into an Mp4File. Box fields are big-endian and are assembled by
 * ReadUInt. ReadRange also handles servers that ignore the Range header by skipping to the wanted
 * offset. GetRemoteThumbnails uses the parsed length to cap how many frames FFmpegUtility
 * extracts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using VD.Core.Instrumentation;
using VD.Core.VideoConversion;

namespace VD.Core.Video.Mp4Parser
{
    /// <summary>
    /// What the movie header (moov/mvhd) of an MP4 says of its length.
    /// </summary>
    public class Mp4File
    {
        public uint TimeScale { get; set; }

        public ulong Duration { get; set; }

        public double Seconds
        {
            // Duration counts ticks of TimeScale per second: 90000 at 1000 gives 90 s.
            get { return TimeScale == 0 ? 0 : (double)Duration / TimeScale; }
        }
    }

    public class MP4Parser
    {
        /// <summary>
        /// Reads the top-level boxes of a remote MP4 with range requests, skipping each box, until
        /// moov, and returns its mvhd; null when the file has none or can't be read.
        /// </summary>
        public Mp4File GetMp4File(string url)
        {
            try
            {
                long offset = 0;
                while (true)
                {
                    // 16 bytes cover the 8-byte header plus a 64-bit size when one follows.
                    byte[] header = ReadRange(url, offset, 16);
                    if (header.Length < 8) return null;
                    long size = ReadUInt(header, 0, 4);
                    int headerSize = 8;
                    // A size of 1 means the real 64-bit size follows the type, making the header
                    // 16 bytes.
                    if (size == 1)
                    {
                        size = ReadUInt(header, 8, 8);
                        headerSize = 16;
                    }
                    string type = Encoding.ASCII.GetString(header, 4, 4);
                    if (type == "moov")
                        return ReadMovieHeader(ReadRange(url, offset + headerSize, size == 0 ? int.MaxValue : size - headerSize));
                    // A size below the header's would stall or move backwards; this also ends the
                    // walk for a non-moov box of size 0.
                    if (size < headerSize) return null;
                    offset += size;
                }
            }
            catch (WebException e)
            {
                // Only WebException is caught; other exceptions reach the caller.
                Logger.Instance.Trace(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Has ffmpeg take one frame a second from startSecond, count of them at most and none past
        /// the end, into temp JPEGs that match tempPattern; returns their paths.
        /// </summary>
        public string[] GetRemoteThumbnails(string url, uint startSecond, uint count, Mp4File mp4File, out string tempPattern)
        {
            if (mp4File != null)
                count = (uint)Math.Max(0, Math.Min(count, Math.Ceiling(mp4File.Seconds - startSecond)));
            return FFmpegUtility.ExtractFrames(url, startSecond, count, null, out tempPattern);
        }

        private static Mp4File ReadMovieHeader(byte[] moov)
        {
            // Walks the children of moov; each needs 8 bytes of header to be read.
            for (int position = 0; position + 8 <= moov.Length; )
            {
                long size = ReadUInt(moov, position, 4);
                if (Encoding.ASCII.GetString(moov, position + 4, 4) == "mvhd")
                {
                    int p = position + 8;
                    // The version byte opens the box body; version 1 has 64-bit creation and
                    // modification times, moving the time scale to offset 20 and making the
                    // duration 8 bytes at 24, against 12 and 16 with 4 bytes in version 0.
                    bool version1 = moov[p] == 1;
                    return new Mp4File
                    {
                        TimeScale = (uint)ReadUInt(moov, p + (version1 ? 20 : 12), 4),
                        Duration = (ulong)ReadUInt(moov, p + (version1 ? 24 : 16), version1 ? 8 : 4)
                    };
                }
                // Stops on a size too small to move past the header.
                if (size < 8) break;
                position += (int)size;
            }
            return null;
        }

        private static long ReadUInt(byte[] data, int offset, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
                value = (value << 8) | data[offset + i];
            return value;
        }

        private static byte[] ReadRange(string url, long from, long count)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // AddRange takes an inclusive end, hence the minus one.
            request.AddRange(from, from + count - 1);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                MemoryStream buffer = new MemoryStream();
                byte[] chunk = new byte[8192];
                // A 200 reply carries the whole file from byte 0, so the first from bytes are
                // skipped to reach the range.
                long skip = response.StatusCode == HttpStatusCode.PartialContent ? 0 : from;
                int read;
                // Stops once count bytes are kept or the stream ends, so the result may be shorter
                // than count.
                while (buffer.Length < count && (read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    int start = (int)Math.Min(skip, read);
                    skip -= start;
                    // Trims the last chunk so no more than count bytes are kept.
                    buffer.Write(chunk, start, (int)Math.Min(read - start, count - buffer.Length));
                }
                return buffer.ToArray();
            }
        }
    }
}
