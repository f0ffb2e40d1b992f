/*
 * Builds one ZIP-format pack from LZMA streams and installs components by decoding those streams
 * into files. Build fixes every record's offset first: directories, then each stream's files, then
 * aliases. It then presizes a temporary file, lets worker threads decode streams straight into
 * their reserved ranges, fills aliases by copying data already written, and appends the central
 * directory before renaming the file into place. Extract decodes a component's streams one after
 * another into temporary files, renamed once their CRC matches, then makes aliases as checked
 * copies. Both paths share Decode, which feeds decoded bytes into a sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CyneRex.WebSetup
{
    internal static class LzPack
    {
        /// <summary>
        /// Upper bound on decoder threads in Build; RunParallel further caps it by the processor
        /// count and the number of streams.
        /// </summary>
        public static int Threads = 4;

        // === pack builder ===

        public static void Build(IList<LzComponent> components, string packPath,
                                 Action<long, long> progress, CancellationToken token)
        {
            // Offsets are fixed before anything is written, so each stream can be decoded in
            // parallel into its own range; end is where the central directory will start.
            long end = Layout(components);
            // Alias sources are looked up by component id plus the Base64 of the raw entry name,
            // so equal names in different components never collide and names are compared byte for
            // byte; a later duplicate key overwrites an earlier one.
            Dictionary<string, LzRow> direct = new Dictionary<string, LzRow>();
            foreach (LzComponent c in components)
                foreach (LzRow r in c.Rows)
                    if (r.Kind == 'F')
                        direct[c.Id + "|" + Convert.ToBase64String(Zip.Name(r.Cd))] = r;
            // Central entries are collected in component and row order, which differs from the
            // layout order; count becomes the entry total for the end record.
            MemoryStream central = new MemoryStream();
            long count = 0;
            foreach (LzComponent c in components)
                foreach (LzRow r in c.Rows)
                {
                    byte[] cd = Zip.SetCdOffset(r.Cd, r.PackOffset);
                    central.Write(cd, 0, cd.Length);
                    count++;
                }
            // The largest streams start first.
            List<KeyValuePair<LzComponent, LzStreamInfo>> jobs = new List<KeyValuePair<LzComponent, LzStreamInfo>>();
            foreach (LzComponent c in components)
                foreach (LzStreamInfo s in c.Streams) jobs.Add(new KeyValuePair<LzComponent, LzStreamInfo>(c, s));
            // RunParallel takes jobs from the front, so sorting by descending size keeps a large
            // stream from being left to run alone at the end while other threads sit idle.
            jobs.Sort(delegate(KeyValuePair<LzComponent, LzStreamInfo> a, KeyValuePair<LzComponent, LzStreamInfo> b) { return b.Value.Raw.CompareTo(a.Value.Raw); });
            long aliasBytes = 0;
            foreach (LzComponent c in components)
                foreach (LzRow r in c.Rows)
                    if (r.Kind == 'A') aliasBytes += r.Size;
            // Every decoded stream byte and every alias byte is later passed to advance, so done
            // reaches total at the end. Example: streams of 300 and 200 bytes and one 50-byte
            // alias give 550.
            long total = 0;
            foreach (KeyValuePair<LzComponent, LzStreamInfo> j in jobs) total += j.Value.Raw;
            total += aliasBytes;
            long done = 0;
            // Runs on several worker threads at once, hence the interlocked add; progress is also
            // called on those threads and may receive running totals out of order.
            Action<long> advance = delegate(long n)
            {
                long d = Interlocked.Add(ref done, n);
                if (progress != null) progress(d, total);
            };
            string temp = packPath + ".tmp";
            // One handle is shared by all workers and the alias pass; every write sets Position
            // explicitly first.
            using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1))
            {
                // Presizing to end lets each worker seek straight to its own offset; the central
                // directory is appended from this point.
                output.SetLength(end);
                // Directory records are a header only, so they are written here and need no
                // decoding.
                foreach (LzComponent c in components)
                    foreach (LzRow r in c.Rows)
                        if (r.Kind == 'D')
                        {
                            byte[] head = r.LocalHeader();
                            output.Position = r.PackOffset;
                            output.Write(head, 0, head.Length);
                        }
                // Blocks until every stream is decoded or the first failure or cancellation ends
                // the run.
                RunParallel(jobs, token, delegate(KeyValuePair<LzComponent, LzStreamInfo> job)
                {
                    DecodeStream(job.Key, job.Value, output, advance, token);
                });
                // Aliases after the workers: their data is copied from the records the
                // streams have already written.
                byte[] copy = new byte[1048576];
                foreach (LzComponent c in components)
                    foreach (LzRow r in c.Rows)
                        if (r.Kind == 'A')
                        {
                            token.ThrowIfCancellationRequested();
                            LzRow src;
                            // The source may belong to any component of the pack; a source that is
                            // not a file row of the pack stops the build.
                            if (!direct.TryGetValue(r.SourceComponent + "|" + Convert.ToBase64String(r.SourceName), out src))
                                throw new InvalidDataException(c.Id + ": alias source " + r.SourceComponent + " is not available");
                            byte[] head = r.LocalHeader();
                            output.Position = r.PackOffset;
                            output.Write(head, 0, head.Length);
                            output.Flush();
                            // Source and alias data offsets are computed separately, because the
                            // two local headers can differ in length.
                            CopyWithin(output, src.PackOffset + src.LocalHeader().Length,
                                       r.PackOffset + head.Length, r.Size, copy);
                            advance(r.Size);
                        }
                // The central directory follows the last alias record; WriteEnd gets the entry
                // count, the directory's start offset and its length.
                output.Position = end;
                central.Position = 0;
                central.CopyTo(output);
                Zip.WriteEnd(output, count, end, output.Position - end);
            }
            // The pack is replaced only after the temporary file is complete and closed, so an
            // interrupted build leaves any earlier pack in place beside a .tmp file.
            if (File.Exists(packPath))
                File.Delete(packPath);
            File.Move(temp, packPath);
        }

        /// <summary>
        /// A stream's rows get consecutive offsets, which RecordWriter relies on when it checks
        /// that each record begins where the previous one ended. Example: a 40-byte directory
        /// record, then a stream of two 100-byte records, gives offsets 0, 40 and 140, and 240 is
        /// returned.
        /// </summary>
        private static long Layout(IList<LzComponent> components)
        {
            long offset = 0;
            foreach (LzComponent c in components)
                foreach (LzRow r in c.Rows)
                    if (r.Kind == 'D')
                    {
                        r.PackOffset = offset;
                        offset += Zip.RecordLength(r.Cd);
                    }
            foreach (LzComponent c in components)
                foreach (LzStreamInfo s in c.Streams)
                    foreach (LzRow r in c.RowsOf(s))
                    {
                        r.PackOffset = offset;
                        offset += Zip.RecordLength(r.Cd);
                    }
            // Aliases last: their data is copied from records laid out before them.
            foreach (LzComponent c in components)
                foreach (LzRow r in c.Rows)
                    if (r.Kind == 'A')
                    {
                        r.PackOffset = offset;
                        offset += Zip.RecordLength(r.Cd);
                    }
            return offset;
        }

        // Copies a range of the file to a later position in the same file, block by block.
        private static void CopyWithin(FileStream f, long from, long to, long length, byte[] buffer)
        {
            // A forward block copy is correct here because source and destination are different
            // records and do not overlap. Example: 2.5 MiB with a 1 MiB buffer takes passes of 1
            // MiB, 1 MiB and 0.5 MiB.
            while (length > 0)
            {
                int n = (int)Math.Min(buffer.Length, length);
                Zip.ReadAt(f, from, buffer, n);
                f.Position = to;
                f.Write(buffer, 0, n);
                from += n; to += n; length -= n;
            }
            f.Flush();
        }

        // Each stream is decoded straight into its records in the pack.
        private static void DecodeStream(LzComponent c, LzStreamInfo s, FileStream output,
                                         Action<long> advance, CancellationToken token)
        {
            // Each job opens its own read handle on the component file, so workers never share an
            // input position; only the output handle is shared.
            using (FileStream input = new FileStream(c.FilePath, FileMode.Open, FileAccess.Read,
                                                     FileShare.Read, 65536))
            {
                RecordWriter sink = new RecordWriter(c.RowsOf(s), output, advance, c.Id);
                Decode(input, s, sink, token);
                // Finish rejects a stream that ended early and writes the last partial block;
                // without it, the tail of the stream's range would stay empty.
                sink.Finish();
            }
        }

        // Independent jobs over a fixed number of worker threads. The first failure
        // stops the rest and is rethrown to the caller.
        private static void RunParallel<T>(IList<T> jobs, CancellationToken token, Action<T> work)
        {
            // Starting at -1 makes the first Increment yield index 0; each index goes to exactly
            // one thread.
            int next = -1;
            Exception failure = null;
            List<Thread> all = new List<Thread>();
            // Example: 8 processors, Threads 4 and 3 jobs give 3 threads; with no jobs, one thread
            // still starts and returns at once.
            int n = Math.Max(1, Math.Min(Math.Min(Environment.ProcessorCount, Threads), jobs.Count));
            for (int i = 0; i < n; i++)
            {
                Thread t = new Thread(delegate()
                {
                    // A thread takes no new job once a failure is recorded or cancellation is
                    // requested; a job already running continues until it checks the token itself.
                    while (failure == null && !token.IsCancellationRequested)
                    {
                        int k = Interlocked.Increment(ref next);
                        if (k >= jobs.Count) return;
                        try { work(jobs[k]); }
                        catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); }
                    }
                });
                t.IsBackground = true;
                t.Name = "lzma-" + i;
                all.Add(t);
                t.Start();
            }
            foreach (Thread t in all) t.Join();
            // Cancellation wins over any other failure, even one recorded first; other failures
            // surface as InvalidDataException with the original as the inner exception.
            if (failure is OperationCanceledException || token.IsCancellationRequested)
                throw new OperationCanceledException(token);
            if (failure != null) throw new InvalidDataException(failure.Message, failure);
        }

        // === installer ===

        public static void Extract(LzComponent component, FileStream file, string installDir,
                                   CancellationToken token)
        {
            // The trailing separator makes the prefix check in Target exact: with root C:\App\, a
            // path under C:\App2 does not match.
            string root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Entries take the form path|1 for directories and path|0 for files; they are handed
            // to RegisterForUninstall.
            List<string> added = new List<string>();
            // Marks the component as incomplete until every file is in place.
            string marker = PackBuilder.IncompleteMarker(root, component.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "");
            try
            {
                foreach (LzRow r in component.Rows)
                    if (r.Kind == 'D')
                    {
                        string dir = Target(root, r);
                        Directory.CreateDirectory(dir);
                        added.Add(dir.TrimEnd('\\') + "\\|1");
                    }
                // Streams are decoded in order from the same handle; Decode moves it to each
                // stream's offset.
                foreach (LzStreamInfo s in component.Streams)
                {
                    FileWriter writer = new FileWriter(component.RowsOf(s), root, added);
                    try
                    {
                        Decode(file, s, writer, token);
                        writer.Finish();
                    }
                    finally
                    {
                        writer.Discard();
                    }
                }
                byte[] copy = new byte[1048576];
                // Same-component sources are keyed by name only; Add throws if two file rows share
                // a name.
                Dictionary<string, LzRow> direct = new Dictionary<string, LzRow>();
                foreach (LzRow r in component.Rows)
                    if (r.Kind == 'F')
                        direct.Add(Convert.ToBase64String(Zip.Name(r.Cd)), r);
                foreach (LzRow r in component.Rows)
                    if (r.Kind == 'A')
                    {
                        token.ThrowIfCancellationRequested();
                        string target = Target(root, r);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        string tmp = target + ".websetup";
                        string sourceName = Convert.ToBase64String(r.SourceName);
                        // A same-component source was written above by a stream, so its installed
                        // file already exists. Either way, the copy goes to a temporary file and
                        // is checked against the alias's CRC before replacing the target.
                        if (r.SourceComponent == component.Id)
                            PackBuilder.CopyFile(Target(root, direct[sourceName]), tmp, Zip.Crc(r.Cd), copy,
                                                 "copy differs from its source: ");
                        else
                            // Another release of the same distribution owns the original:
                            // it stays in place and the copy is checked against it.
                            PackBuilder.CopyFile(Path.Combine(root, Zip.PathFromName(r.SourceName,
                                                 BitConverter.ToUInt16(r.Cd, 8))), tmp, Zip.Crc(r.Cd), copy,
                                                 "installed file differs from this release: ");
                        Replace(tmp, target);
                        added.Add(target + "|0");
                    }
            }
            finally
            {
                // In finally, so files created before a failure or cancellation are still recorded
                // for uninstall.
                PackBuilder.RegisterForUninstall(root, added);
            }
            // Reached only without an exception, so a failed or cancelled extraction leaves the
            // marker in place.
            File.Delete(marker);
        }

        internal static string Target(string root, LzRow r)
        {
            // GetFullPath resolves .. segments before the prefix check. Example: ..\x.dll under
            // C:\App\ becomes C:\x.dll and is rejected; the comparison ignores case.
            string rel = Zip.RelativePath(r.Cd);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("entry escapes the install directory: " + rel);
            return full;
        }

        /// <summary>
        /// File.Move does not overwrite an existing file, so the old target is deleted first;
        /// between the two calls the target does not exist.
        /// </summary>
        internal static void Replace(string tmp, string target)
        {
            if (File.Exists(target))
                File.Delete(target);
            File.Move(tmp, target);
        }

        // === decoding ===

        // Decodes one stream into the sink, reversing the x86 filter for flagged streams.
        private static void Decode(FileStream input, LzStreamInfo s, IByteSink sink, CancellationToken token)
        {
            // Each stream sits at its own offset in the input, so one handle can serve several
            // streams in sequence.
            input.Position = s.Offset;
            LzmaDecoder d = new LzmaDecoder(input, s.Packed, 3, 0, 2, LzComponent.LzmaDict);
            if (s.X86)
            {
                // The filter sits between decoder and sink; its Finish runs after decoding and
                // before the caller finishes the sink itself.
                BcjX86Sink bcj = new BcjX86Sink(sink);
                d.Decode(s.Raw, bcj, token);
                bcj.Finish();
                return;
            }
            d.Decode(s.Raw, sink, token);
        }

        /// <summary>
        /// Writes one stream's decoded bytes into the pack: each record's local header, then
        /// exactly Size data bytes checked by CRC, inside the contiguous range the layout reserved.
        /// Bytes collect in a 1 MiB block, which is written at blockAt under a lock on the shared
        /// output.
        /// </summary>
        private sealed class RecordWriter : IByteSink
        {
            private readonly List<LzRow> rows;
            // Output is assembled in one buffer and handed over in large blocks.
            private readonly byte[] block = new byte[1048576];
            /// <summary>
            /// Bytes pending in block; blockAt is the file offset of block[0], so blockAt + used is
            /// where the next byte lands.
            /// </summary>
            private int used;
            private readonly FileStream output;
            private long blockAt;
            private readonly Action<long> advance;
            private readonly string component;
            /// <summary>
            /// Current row, -1 before the first; left is the number of data bytes still due for it.
            /// </summary>
            private int index = -1;
            private long left;
            private Crc32 crc;

            public RecordWriter(List<LzRow> rows, FileStream output, Action<long> advance, string component)
            {
                this.rows = rows;
                this.output = output;
                this.advance = advance;
                this.component = component;
                // The block starts at the first record; with no rows it is never written.
                this.blockAt = rows.Count > 0 ? rows[0].PackOffset : 0;
                Next();
            }

            // Every record's header is buffered together with its data.
            private void Next()
            {
                // The loop skips zero-length records: their header is emitted and their empty CRC
                // checked on the next turn.
                do
                {
                    // The finished record's CRC is checked before moving on, including the last
                    // record when index runs past the end.
                    if (index >= 0) Check();
                    index++;
                    if (index >= rows.Count) return;
                    LzRow r = rows[index];
                    // A mismatch means the rows were not laid out back to back, as Layout does for
                    // one stream.
                    if (blockAt + used != r.PackOffset)
                        throw new InvalidDataException(component + ": stream layout mismatch");
                    byte[] head = r.LocalHeader();
                    Emit(head, 0, head.Length);
                    left = r.Size;
                    crc = new Crc32();
                } while (left <= 0);
            }

            private void Emit(byte[] data, int offset, int count)
            {
                while (count > 0)
                {
                    int n = Math.Min(count, block.Length - used);
                    Buffer.BlockCopy(data, offset, block, used, n);
                    used += n;
                    offset += n;
                    count -= n;
                    // A full block is written at once; a partial block waits for more data or for
                    // Finish.
                    if (used == block.Length) FlushBlock();
                }
            }

            // The handle is shared between workers; the blocks of different streams
            // do not overlap.
            private void FlushBlock()
            {
                if (used == 0) return;
                // Position and Write must happen as one step, since other workers move the same
                // handle.
                lock (output)
                {
                    output.Position = blockAt;
                    output.Write(block, 0, used);
                }
                blockAt += used;
                used = 0;
            }

            private void Check()
            {
                LzRow r = rows[index];
                if (crc.Value != Zip.Crc(r.Cd))
                    throw new InvalidDataException("CRC mismatch for " + Zip.RelativePath(r.Cd));
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                // Progress counts decoded data bytes only, not headers, and is reported before the
                // bytes are buffered.
                advance(count);
                while (count > 0)
                {
                    if (index >= rows.Count)
                        throw new InvalidDataException(component + ": stream holds more data than its files");
                    // Example: count 5000 with 1200 left finishes the current file with 1200
                    // bytes, Next moves on, and the remaining 3800 go to the next file.
                    int n = (int)Math.Min(count, left);
                    Emit(buffer, offset, n);
                    crc.Update(buffer, offset, n);
                    offset += n;
                    count -= n;
                    left -= n;
                    if (left == 0) Next();
                }
            }

            public void Finish()
            {
                // index reaches rows.Count only after the last record's data is complete and
                // checked.
                if (index < rows.Count)
                    throw new InvalidDataException(component + ": stream ended before its last file");
                FlushBlock();
            }
        }

        /// <summary>
        /// Extracts one stream into separate files, each written to a .websetup file and renamed
        /// onto its target once its CRC matches; each finished file is added to the uninstall list.
        /// </summary>
        private sealed class FileWriter : IByteSink
        {
            private readonly List<LzRow> rows;
            private readonly string root;
            private readonly List<string> added;
            private FileStream current;
            private string target;
            private int index = -1;
            private long left;
            private Crc32 crc;

            public FileWriter(List<LzRow> rows, string root, List<string> added)
            {
                this.rows = rows;
                this.root = root;
                this.added = added;
                Next();
            }

            private void Next()
            {
                do
                {
                    // Close verifies and renames the previous file; zero-length files pass
                    // straight through to Close on the next turn.
                    if (index >= 0) Close();
                    index++;
                    if (index >= rows.Count) return;
                    target = Target(root, rows[index]);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The data is written to a temporary file and renamed only after its
                    // CRC checks out: a torn write must never look installed.
                    current = new FileStream(target + ".websetup", FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                    left = rows[index].Size;
                    crc = new Crc32();
                } while (left <= 0);
            }

            private void Close()
            {
                // Disposed before the CRC check, so on a mismatch the temporary file is closed;
                // Discard later deletes it because current is still set.
                current.Dispose();
                if (crc.Value != Zip.Crc(rows[index].Cd))
                    throw new InvalidDataException("CRC mismatch for " + Zip.RelativePath(rows[index].Cd));
                Replace(target + ".websetup", target);
                added.Add(target + "|0");
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    if (index >= rows.Count)
                        throw new InvalidDataException("stream holds more data than its files");
                    // Same split as in RecordWriter, but no progress is reported here.
                    int n = (int)Math.Min(count, left);
                    current.Write(buffer, offset, n);
                    crc.Update(buffer, offset, n);
                    offset += n;
                    count -= n;
                    left -= n;
                    if (left == 0) Next();
                }
            }

            public void Finish()
            {
                if (index < rows.Count)
                    throw new InvalidDataException("stream ended before its last file");
            }

            // A cancelled or failed stream leaves the file being written open and unfinished: its
            // handle is closed and its temporary file removed. After a whole stream both are gone.
            public void Discard()
            {
                if (current == null) return;
                current.Dispose();
                File.Delete(target + ".websetup");
            }
        }
    }
}
