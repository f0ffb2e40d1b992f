/*
 * Downloads a list of files on a few background threads and checks each against its SHA-256.
 * Workers claim jobs through a shared interlocked counter. A file already on disk with the right
 * size and hash is reused. Otherwise bytes go to a ".part" file, which is resumed with HTTP
 * ranges, retried across the job's URLs with backoff, hashed and then renamed into place. Per-job
 * Done counters are updated atomically, so Total, Done and Current can be polled while Run blocks.
 * The first worker error stops further claims and is rethrown by Run once every thread has joined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Threading;

namespace CyneRex.WebSetup
{
    internal sealed class DownloadJob
    {
        public string Title;
        public List<Uri> Urls;
        public string Path;
        public long Size;
        public string Sha256;
        /// <summary>
        /// Bytes counted so far. It is written only through Interlocked because pollers read it
        /// from other threads, and it is reset to zero whenever a download restarts.
        /// </summary>
        public long Done;
        public volatile bool Active;
    }

    internal sealed class ChecksumException : Exception
    {
        public ChecksumException(string message) : base(message) { }
    }

    internal sealed class Downloader
    {
        private readonly IList<DownloadJob> jobs;
        private readonly CancellationToken token;
        /// <summary>
        /// Shared claim counter: each increment hands out one job index, and values past the end of
        /// the list tell the worker to stop.
        /// </summary>
        private int next;
        private Exception failure;

        public Downloader(IList<DownloadJob> jobs, CancellationToken token)
        {
            this.jobs = jobs;
            this.token = token;
        }

        public IList<DownloadJob> Jobs { get { return jobs; } }

        public long Total
        {
            get { long n = 0; foreach (var j in jobs) n += j.Size; return n; }
        }

        public long Done
        {
            get { long n = 0; foreach (var j in jobs) n += Interlocked.Read(ref j.Done); return n; }
        }

        public DownloadJob Current
        {
            get
            {
                // Picks the active job with the most bytes left, so a job with 10 of 12 MB left
                // beats one with 1 of 5 MB left; returns null when no job is active.
                DownloadJob best = null;
                foreach (var j in jobs)
                {
                    if (!j.Active) continue;
                    if (best == null || j.Size - j.Done > best.Size - best.Done) best = j;
                }
                return best;
            }
        }

        public void Run()
        {
            var threads = new List<Thread>();
            int count = Math.Min(Config.ParallelDownloads, jobs.Count);
            for (int i = 0; i < count; i++)
            {
                var t = new Thread(Worker);
                t.IsBackground = true;
                t.Name = "download-" + i;
                threads.Add(t);
                t.Start();
            }
            foreach (var t in threads) t.Join();
            // Cancellation is reported before any recorded failure, and only after every thread
            // has stopped using the files.
            token.ThrowIfCancellationRequested();
            if (failure != null) throw failure;
        }

        private void Worker()
        {
            while (true)
            {
                int i = Interlocked.Increment(ref next) - 1;
                // The stop checks come after the claim, so a worker that sees a failure or a
                // cancellation abandons its claimed index without touching that job.
                if (i >= jobs.Count || token.IsCancellationRequested || failure != null) return;
                var job = jobs[i];
                job.Active = true;
                try
                {
                    Fetch(job);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Only the first failure is kept; other workers see it at their next claim and
                    // exit.
                    Interlocked.CompareExchange(ref failure, ex, null);
                    return;
                }
                finally { job.Active = false; }
            }
        }

        private void Fetch(DownloadJob job)
        {
            if (File.Exists(job.Path) && new FileInfo(job.Path).Length == job.Size && Matches(job.Path, job.Sha256))
            {
                Interlocked.Exchange(ref job.Done, job.Size);
                Log.Write("{0}: cached", job.Title);
                return;
            }
            var part = job.Path + ".part";
            // One checksum mismatch earns one fresh download; a second throws ChecksumException,
            // which the catch below rethrows without retrying.
            bool again = false;
            for (int attempt = 0; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // Attempts rotate over the URLs: with two URLs, attempts 0, 2 and 4 use the first
                // and attempts 1, 3 and 5 use the second.
                var url = job.Urls[attempt % job.Urls.Count];
                try
                {
                    Transfer(job, url, part);
                    if (!Matches(part, job.Sha256))
                    {
                        // The bad .part is removed and progress is zeroed, so the next attempt
                        // starts from byte 0 on the next URL, with no backoff delay.
                        File.Delete(part);
                        Interlocked.Exchange(ref job.Done, 0L);
                        if (again) throw new ChecksumException(job.Title + ": checksum mismatch");
                        again = true;
                        Log.Write("{0}: checksum mismatch, downloading again", job.Title);
                        continue;
                    }
                    if (File.Exists(job.Path)) File.Delete(job.Path);
                    File.Move(part, job.Path);
                    Log.Write("{0}: done ({1} bytes)", job.Title, job.Size);
                    return;
                }
                catch (Exception ex)
                {
                    // Errors caused by cancellation, such as the WebException from an aborted
                    // request, become OperationCanceledException, so Worker exits without
                    // recording a failure.
                    if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                    // The budget is MaxAttempts per URL: 8 attempts with 2 URLs allow 16 tries
                    // before the last error propagates.
                    if (ex is ChecksumException || attempt + 1 >= Config.MaxAttempts * job.Urls.Count) throw;
                    // Backoff doubles from 1 s: attempts 0 to 4 wait 1, 2, 4, 8 and 16 s, and
                    // attempt 5 and later wait 30 s, since 32 is capped.
                    int delay = Math.Min(30, 1 << Math.Min(attempt, 5));
                    Log.Write("{0}: attempt {1} via {2} failed: {3}; retry in {4}s",
                        job.Title, attempt + 1, url.Host, ex.Message, delay);
                    if (token.WaitHandle.WaitOne(delay * 1000))
                        throw new OperationCanceledException(token);
                }
            }
        }

        private void Transfer(DownloadJob job, Uri url, string part)
        {
            // The resume point is whatever the .part already holds. An over-long file is
            // discarded, and a complete one is left for Fetch to hash.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > job.Size) { File.Delete(part); have = 0; }
            Interlocked.Exchange(ref job.Done, have);
            if (have == job.Size) return;
            if (url.IsFile)
            {
                CopyLocal(job, url.LocalPath, part, have);
                return;
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = Config.UserAgent;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (have > 0) request.AddRange(have);
            using (token.Register(request.Abort))
            using (var response = GetResponse(request))
            {
                // A 416 from GetResponse means the saved prefix cannot be resumed. Deleting .part
                // makes the next attempt start from zero, and the IOException sends Fetch into its
                // retry path.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(part);
                    throw new IOException("range not satisfiable, starting over");
                }
                // A server that ignores the range replies 200 with the whole file, so progress
                // restarts at zero and the FileMode below truncates the .part.
                if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    have = 0;
                    Interlocked.Exchange(ref job.Done, 0L);
                }
                else if (have > 0)
                {
                    Log.Write("{0}: resuming at {1}", job.Title, have);
                }

                using (var input = response.GetResponseStream())
                using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.Read, 1 << 16))
                {
                    var buffer = new byte[1 << 17];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, n);
                        if (Interlocked.Add(ref job.Done, n) > job.Size)
                            throw new IOException("server sent more data than expected");
                    }
                }
            }
            if (new FileInfo(part).Length != job.Size)
                throw new IOException("connection closed before the file was complete");
        }

        private void CopyLocal(DownloadJob job, string source, string part, long have)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 1 << 20))
            {
                input.Position = have;
                var buffer = new byte[1 << 20];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, n);
                    Interlocked.Add(ref job.Done, n);
                }
            }
            if (new FileInfo(part).Length != job.Size)
                throw new IOException("source file has an unexpected size");
        }

        private static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                // HttpWebRequest throws WebException for error status codes. Only 416 is turned
                // back into a response, so that Transfer can restart the file.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    return response;
                throw;
            }
        }

        public static bool Matches(string path, string sha256)
        {
            return string.Equals(Sha256(path), sha256, StringComparison.OrdinalIgnoreCase);
        }

        public static string Sha256(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return Sha256(file);
        }

        public static string Sha256(Stream s)
        {
            // Rewinds first, so the stream must be seekable. The result is 64 lower-case hex
            // characters without dashes.
            s.Position = 0;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }
}
