/*
 * These tests run the Downloader against an HttpListener on a free local port. A background thread
 * takes each request, records its Range header in a shared list and passes the request to
 * whichever answer delegate the test has set. Each test builds one job whose Size and Sha256 come
 * from the fixed body, calls Run, then checks the recorded ranges and the files left on disk.
 * Dispose closes the listener, which makes GetContext throw and ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    // The Downloader against a small HTTP server of the test's own on 127.0.0.1.
    public sealed class DownloaderTests : IDisposable
    {
        /// <summary>
        /// Because 7 is odd, the bytes cycle through all 256 values. At 300000 bytes the body is
        /// large enough that the cancel test can send 100000 bytes and hold back the rest.
        /// </summary>
        private readonly byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        private readonly string dir = Temp.Folder();
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        /// <summary>
        /// The serving thread writes this list and the test reads it. An entry is null when a
        /// request carried no Range header.
        /// </summary>
        private readonly List<string> ranges = new List<string>();
        // Answers a request: the Range header it got, and the response to fill.
        private Action<HttpListenerRequest, HttpListenerResponse> answer;

        public DownloaderTests()
        {
            int port = Temp.FreePort();
            prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            // GetContext throws once Dispose has closed the listener, and returning there ends the
            // thread.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // The header is recorded before answering, so requests whose answer fails are
                // still counted.
                lock (ranges) ranges.Add(context.Request.Headers["Range"]);
                // An exception thrown by answer is swallowed so that later requests are still
                // served. This includes the one thrown when no answer has been set.
                try { answer(context.Request, context.Response); }
                catch (Exception) { }
                // Closing is guarded because the response may already be broken by a client that
                // went away.
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The response sends data from the offset onward. For example, from = 100000 with the
        /// 300000-byte body gives a Content-Length of 200000.
        /// </summary>
        private static void Send(HttpListenerResponse response, int status, byte[] data, int from)
        {
            response.StatusCode = status;
            response.ContentLength64 = data.Length - from;
            response.OutputStream.Write(data, from, data.Length - from);
        }

        private DownloadJob Job(params string[] urls)
        {
            return new DownloadJob
            {
                Title = "part", Urls = urls.Select(u => new Uri(u)).ToList(), Path = Path.Combine(dir, "part.zip"),
                Size = body.Length, Sha256 = Sha(body)
            };
        }

        private static string Sha(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private void Run(DownloadJob job, CancellationToken token = default(CancellationToken))
        {
            new Downloader(new List<DownloadJob> { job }, token).Run();
        }

        // Cancelling keeps the .part file, and the next run asks only for the rest.
        [Fact]
        public void CancelledDownloadResumesWithARange()
        {
            CancellationTokenSource cancel = new CancellationTokenSource();
            DownloadJob job = Job(prefix + "a");
            // The answer promises the full length but writes only 100000 bytes. It waits until the
            // job reports progress, cancels, then holds the connection for two seconds so the
            // download stops mid-body instead of finishing.
            answer = (request, response) =>
            {
                response.StatusCode = 200;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, 100000);
                response.OutputStream.Flush();
                // The visitor cancels once part of the file has arrived.
                while (Interlocked.Read(ref job.Done) == 0) Thread.Sleep(10);
                cancel.Cancel();
                Thread.Sleep(2000);
            };
            Assert.Throws<OperationCanceledException>(() => Run(job, cancel.Token));
            long kept = new FileInfo(job.Path + ".part").Length;
            Assert.True(kept > 0);

            answer = (request, response) =>
            {
                // This turns "bytes=N-" into N. Substring(6) drops "bytes=" and TrimEnd drops the
                // dash, so "bytes=100000-" gives 100000.
                int from = int.Parse(request.Headers["Range"].Substring(6).TrimEnd('-'));
                response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                Send(response, 206, body, from);
            };
            Run(job);
            // The resume offset must equal the size of the kept part file, so no byte is fetched
            // twice or skipped.
            Assert.Equal("bytes=" + kept + "-", ranges.Last());
            Assert.Equal(body, File.ReadAllBytes(job.Path));
            Assert.False(File.Exists(job.Path + ".part"));
        }

        // A finished file of the right size and hash is not fetched again.
        [Fact]
        public void FinishedFileIsReusedWithoutAsking()
        {
            DownloadJob job = Job(prefix + "a");
            // A complete, correct file is already in place, so Run makes no request and still
            // reports the full length as done.
            File.WriteAllBytes(job.Path, body);
            Run(job);
            Assert.Empty(ranges);
            Assert.Equal(body.Length, job.Done);
        }

        // A plain 200 to a range request carries the whole file, which then replaces the part.
        [Fact]
        public void WholeBodyToARangeRequestStartsOver()
        {
            DownloadJob job = Job(prefix + "a");
            // A 3-byte part file makes the Downloader ask for "bytes=3-". The 200 reply then has
            // to replace those bytes, not be appended to them.
            File.WriteAllBytes(job.Path + ".part", new byte[] { 1, 2, 3 });
            answer = (request, response) => Send(response, 200, body, 0);
            Run(job);
            Assert.Equal("bytes=3-", ranges.Single());
            Assert.Equal(body, File.ReadAllBytes(job.Path));
        }

        // A 416 drops the part, and the next attempt fetches the whole file.
        [Fact]
        public void RangeNotSatisfiableStartsOver()
        {
            DownloadJob job = Job(prefix + "a");
            File.WriteAllBytes(job.Path + ".part", new byte[] { 1, 2, 3 });
            answer = (request, response) =>
            {
                if (request.Headers["Range"] != null) Send(response, 416, new byte[0], 0);
                else Send(response, 200, body, 0);
            };
            Run(job);
            // The first request resumes from byte 3. After the 416, the second request carries no
            // Range (null).
            Assert.Equal(new[] { "bytes=3-", null }, ranges);
            Assert.Equal(body, File.ReadAllBytes(job.Path));
        }

        // A damaged body is fetched once more from scratch, and a second damaged one is refused.
        [Fact]
        public void WrongChecksumIsFetchedAgainOnceThenRefused()
        {
            byte[] damaged = (byte[])body.Clone();
            // Flipping one bit keeps the size while breaking the hash. Two full requests follow,
            // then ChecksumException, and neither the file nor the part is left.
            damaged[5] ^= 1;
            answer = (request, response) => Send(response, 200, damaged, 0);
            DownloadJob job = Job(prefix + "a");
            Assert.Throws<ChecksumException>(() => Run(job));
            Assert.Equal(2, ranges.Count);
            Assert.False(File.Exists(job.Path));
            Assert.False(File.Exists(job.Path + ".part"));
        }

        // When the first mirror fails, the next attempt goes to the second.
        [Fact]
        public void SecondMirrorIsUsedAfterTheFirstFails()
        {
            answer = (request, response) =>
            {
                // The first mirror answers 500. The two recorded requests are one to each mirror.
                if (request.Url.AbsolutePath == "/broken") Send(response, 500, new byte[0], 0);
                else Send(response, 200, body, 0);
            };
            DownloadJob job = Job(prefix + "broken", prefix + "good");
            Run(job);
            Assert.Equal(body, File.ReadAllBytes(job.Path));
            Assert.Equal(2, ranges.Count);
        }
    }
}
