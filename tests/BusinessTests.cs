/*
 * Tests the Business update helpers against an in-process HTTP server on a free loopback port.
 * Switches on the server let each test choose whether a length is sent and whether Range is
 * honoured. Each BusinessTests instance gets its own server and a random temp save path, and
 * Dispose stops the server and clears the cache for that path. The download helpers record every
 * progress report and whether the finish callback ran, then compare the saved bytes with the
 * server's content and check that the offset file is gone. Other tests cover the version store,
 * the size probe, cache clearing and shortcut creation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Business;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 测试用的文件服务器：在 127.0.0.1 上回答 HEAD（带 Content-Length）与 Range 请求（206 与 Content-Range），其他路径回答 404
    /// </summary>
    public class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The Random is seeded with 1 in the constructor, so these 300000 bytes are the same on
        /// every run; tests compare the saved file with this array.
        /// </summary>
        public byte[] Content = new byte[300000];
        public bool SendLength = true;
        /// <summary>
        /// When set, a Range header is still recorded in LastRange but is answered with a full 200
        /// body from byte 0.
        /// </summary>
        public bool IgnoreRange;
        public string LastRange;
        public string Url;

        public FileServer()
        {
            new Random(1).NextBytes(Content);
            // Binding port 0 lets the system pick a free port, which is read back and released so
            // the HttpListener can claim it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = $"http://127.0.0.1:{port}/update.zip";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Dispose closing the listener makes the pending GetContextAsync throw, which is what
            // ends this loop.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                HttpListenerResponse response = context.Response;
                int begin = 0;
                LastRange = context.Request.Headers["Range"];
                if (LastRange != null && !IgnoreRange)
                {
                    // Only the open-ended form bytes=N- is parsed: for bytes=100000- the prefix is
                    // cut and the dash trimmed, giving begin 100000 and Content-Range bytes
                    // 100000-299999/300000.
                    begin = int.Parse(LastRange.Substring("bytes=".Length).TrimEnd('-'));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {begin}-{Content.Length - 1}/{Content.Length}");
                }
                // This is checked after the range branch, so an unknown path gets 404 even when a
                // Range header was sent.
                if (context.Request.Url.AbsolutePath != "/update.zip")
                {
                    response.StatusCode = 404;
                }
                if (SendLength)
                {
                    // The length counts only the bytes from begin, for example 200000 for a resume
                    // at 100000.
                    response.ContentLength64 = Content.Length - begin;
                }
                else
                {
                    // Without a length the body is chunked, so the client can only find its end by
                    // reading until the stream closes.
                    response.SendChunked = true;
                }
                // HEAD gets the headers, including Content-Length, but no body.
                if (context.Request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(Content, begin, Content.Length - begin);
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class BusinessTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test has its own server and random
        /// save path.
        /// </summary>
        private readonly FileServer server = new FileServer();
        private readonly string savePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
        /// <summary>
        /// Each entry is a {now, total} pair from one progress callback, in call order.
        /// </summary>
        private readonly List<long[]> progress = new List<long[]>();
        private bool finished;

        public void Dispose()
        {
            server.Dispose();
            UpdateManager.ClearCache(savePath);
        }

        /// <summary>
        /// This is the offset file the tests expect for a download: for a save path ending in
        /// abc.zip it is process_abc.txt in the temp folder, holding the resume offset as text.
        /// </summary>
        private string LogPath => Path.Combine(Path.GetTempPath(), $"process_{Path.GetFileNameWithoutExtension(savePath)}.txt");

        private Task Download(string url)
        {
            // Reset before each download so a finish from an earlier call cannot pass for this
            // one.
            finished = false;
            return UpdateManager.DeownloadFileAsync(url, savePath, new UpdateManager.DownloadCallback
            {
                DonaloadProcess = (now, total) => progress.Add(new[] { now, total }),
                DonloadFinish = () => finished = true
            });
        }

        private void Download()
        {
            // The 30 second limit turns a hung download into a failure instead of a stuck test.
            Assert.True(Download(server.Url).Wait(TimeSpan.FromSeconds(30)));
            Assert.True(finished);
            Assert.Equal(server.Content, File.ReadAllBytes(savePath));
            // A finished download is expected to leave no offset file behind.
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void VersionSetIsWrittenAndReadBack()
        {
            // Set is expected to write version.json in the current directory, and Get to return
            // the given default, here 7, for a key that was never set.
            string versionFile = Path.Combine(Environment.CurrentDirectory, "version.json");
            VersionManager.Set("version", "1.0.2");
            Assert.Contains("\"1.0.2\"", File.ReadAllText(versionFile));
            Assert.Equal("1.0.2", VersionManager.Get("version", "none"));
            Assert.Equal(7, VersionManager.Get("never set", 7));
            File.Delete(versionFile);
        }

        [Fact]
        public void GetFileSizeReadsContentLength()
        {
            Assert.Equal(server.Content.Length, UpdateManager.GetFileSize(server.Url));
            server.SendLength = false;
            // With a chunked reply there is no Content-Length, and the size probe is expected to
            // throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => UpdateManager.GetFileSize(server.Url));
        }

        [Fact]
        public void DownloadSavesTheWholeFile()
        {
            Download();
            // The last report should have both numbers at 300000.
            Assert.Equal(new long[] { server.Content.Length, server.Content.Length }, progress[progress.Count - 1]);

            // 200 without a length: the total is unknown (-1) and the end of the stream finishes it
            server.SendLength = false;
            server.IgnoreRange = true;
            Download();
            Assert.Equal(new long[] { server.Content.Length, -1 }, progress[progress.Count - 1]);
        }

        [Fact]
        public void DownloadFailsOnAnErrorStatus()
        {
            // Wait wraps the failure from the 404 in an AggregateException; no finish callback and
            // no saved file should follow.
            Assert.Throws<AggregateException>(() => Download(server.Url.Replace("update", "missing")).Wait());
            Assert.False(finished);
            Assert.False(File.Exists(savePath));
        }

        [Fact]
        public void DownloadResumesFromTheSavedOffset()
        {
            // A first 100000 bytes on disk plus an offset file holding 100000 stand for a download
            // cut off at that point.
            File.WriteAllBytes(savePath, server.Content.Take(100000).ToArray());
            File.WriteAllText(LogPath, "100000");
            Download();
            // The resumed request must ask for the rest, starting at the saved offset.
            Assert.Equal("bytes=100000-", server.LastRange);

            // a server that ignores the range sends the whole file again, which replaces the part
            File.WriteAllBytes(savePath, server.Content.Take(100000).ToArray());
            File.WriteAllText(LogPath, "100000");
            server.IgnoreRange = true;
            // Download() still checks that the file equals the full content, so the 300000-byte
            // 200 body must replace the 100000-byte part and not be appended to it.
            Download();
        }

        [Fact]
        public void ClearCacheRemovesFileAndOffset()
        {
            File.WriteAllText(savePath, "");
            File.WriteAllText(LogPath, "0");
            UpdateManager.ClearCache(savePath);
            Assert.False(File.Exists(savePath));
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void CreateShortcutLeavesAnExistingShortcut()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Remembered so the finally block removes the Desktop folder only if this test created
            // it.
            bool madeDesktop = !Directory.Exists(desktop);
            string lnk = Path.Combine(desktop, "BusinessTests.lnk");
            Directory.CreateDirectory(desktop);
            // An empty .lnk is already in place, and the test passes if CreateShortcut returns
            // without throwing.
            File.WriteAllText(lnk, "");
            try
            {
                ShortcutHelper.CreateShortcut("BusinessTests");
            }
            finally
            {
                File.Delete(lnk);
                if (madeDesktop)
                {
                    Directory.Delete(desktop);
                }
            }
        }
    }
}
