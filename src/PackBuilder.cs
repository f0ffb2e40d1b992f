/*
 * Turns plain .zip components into one pack and unpacks a .zip component into an installation
 * folder. ComponentIndex.Load finds the end record, walks the central directory and, for each
 * entry, reads the local header to learn where the entry's stored data begins. Build copies that
 * stored data for every row of every index, in order, into a temporary file, each behind a new
 * local header. It then appends the central records with their offsets rewritten and an end
 * record, and moves the file onto the pack path. Extract keeps an .incomplete marker for the whole
 * run, and Installation.Has reads that marker. Whatever Extract placed, even after a failure, is
 * appended to uninstall.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace CyneRex.WebSetup
{
    /// <summary>
    /// The central directory of a plain .zip component: one row a folder ('D') or file ('F'),
    /// with Offset where the entry's stored data starts in the file.
    /// </summary>
    internal sealed class ComponentIndex
    {
        /// <summary>
        /// Names the marker file, prefixes every error message and is passed on in the rows' error
        /// text.
        /// </summary>
        public string Id;
        /// <summary>
        /// Build reopens the component by this path, so the index holds no open file after Load.
        /// </summary>
        public string FilePath;
        /// <summary>
        /// Rows keep central-directory order, which is the order Build copies and Extract unpacks
        /// them.
        /// </summary>
        public List<LzRow> Rows = new List<LzRow>();

        /// <summary>
        /// The file is open only while the index is read; the rows keep offsets, not the stream.
        /// </summary>
        public static ComponentIndex Load(string id, string path)
        {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Load(id, f);
        }

        public static ComponentIndex Load(string id, FileStream f)
        {
            // The end record sits within 64 KiB of comment from the end of the file.
            int tail = (int)Math.Min(f.Length, 22 + 0xFFFF);
            byte[] end = new byte[tail];
            Zip.ReadAt(f, f.Length - tail, end, tail);
            // The scan starts at the last place a 22-byte record fits and moves back, so the match
            // nearest the end wins; a file shorter than 22 bytes starts below zero and throws.
            int at = tail - 22;
            while (at >= 0 && BitConverter.ToUInt32(end, at) != Zip.EndSignature) at--;
            if (at < 0) throw new InvalidDataException(id + ": not a ZIP component");
            // Offset 12 of the end record holds the central directory's size and offset 16 holds
            // its start.
            byte[] central = new byte[BitConverter.ToUInt32(end, at + 12)];
            Zip.ReadAt(f, BitConverter.ToUInt32(end, at + 16), central, central.Length);

            ComponentIndex index = new ComponentIndex { Id = id, FilePath = f.Name };
            byte[] local = new byte[30];
            // The entry count comes from offset 10 of the end record; p walks the central buffer
            // record by record.
            for (int i = 0, p = 0; i < BitConverter.ToUInt16(end, at + 10); i++)
            {
                if (BitConverter.ToUInt32(central, p) != Zip.CentralSignature)
                    throw new InvalidDataException(id + ": damaged central directory");
                // A record is 46 fixed bytes plus name, extra and comment lengths (offsets 28, 30,
                // 32); a 9-byte name, a 24-byte extra field and no comment give 79.
                int length = 46 + BitConverter.ToUInt16(central, p + 28) + BitConverter.ToUInt16(central, p + 30)
                    + BitConverter.ToUInt16(central, p + 32);
                // This copy becomes the row's Cd, from which the Zip helpers later read CRC,
                // sizes, method, flags and name.
                byte[] cd = new byte[length];
                Buffer.BlockCopy(central, p, cd, 0, length);
                p += length;
                // The local header's own name and extra lengths tell where the data starts; its
                // extra field may differ from the central one.
                long header = BitConverter.ToUInt32(cd, 42);
                // Only the 30 fixed bytes are needed: the two lengths at 26 and 28 locate the
                // data.
                Zip.ReadAt(f, header, local, 30);
                if (BitConverter.ToUInt32(local, 0) != Zip.LocalSignature)
                    throw new InvalidDataException(id + ": damaged local header");
                // A name ending in '/' marks a folder row, which Build copies like any other entry
                // but Extract only creates.
                byte[] name = Zip.Name(cd);
                // A header at 1000 with a 9-byte local name and a 28-byte local extra field puts
                // the data at 1000 + 30 + 9 + 28 = 1067. Size is the uncompressed length that
                // Extract copies.
                index.Rows.Add(new LzRow
                {
                    Kind = name.Length > 0 && name[name.Length - 1] == '/' ? 'D' : 'F', Cd = cd, Size = Zip.Usize(cd),
                    Offset = header + 30 + BitConverter.ToUInt16(local, 26) + BitConverter.ToUInt16(local, 28)
                });
            }
            return index;
        }
    }

    /// <summary>
    /// Builds the installer's pack from plain .zip components and unpacks a .zip component into an
    /// installation; LzPack does the same for .zpc components.
    /// </summary>
    internal static class PackBuilder
    {
        // A folder of the installation that holds the markers and the uninstall list.
        private const string Folder = "websetup";

        // The entries' stored data is copied as it is, behind a header made from their central
        // record, so nothing is compressed again.
        public static void Build(IList<ComponentIndex> indexes, string packPath, Action<long, long> progress,
                                 CancellationToken token)
        {
            // Progress counts compressed bytes, the same bytes the copy loop moves, so done
            // reaches total exactly when the last entry is written.
            long total = indexes.Sum(i => i.Rows.Sum(r => Zip.Csize(r.Cd)));
            long done = 0, count = 0;
            // Central records must follow all entry data, so they wait in memory until the copying
            // ends.
            MemoryStream central = new MemoryStream();
            byte[] buffer = new byte[1048576];
            // The pack is written under a .tmp name, so packPath never holds a half-written pack.
            string temp = packPath + ".tmp";
            using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
            {
                foreach (ComponentIndex index in indexes)
                    using (FileStream input = new FileStream(index.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                        foreach (LzRow r in index.Rows)
                        {
                            // The offset is taken before the header is written, so it points at
                            // the entry's new local header. SetCdOffset works on a clone, which
                            // leaves the index row unchanged for a later Build.
                            byte[] cd = Zip.SetCdOffset(r.Cd, output.Position);
                            central.Write(cd, 0, cd.Length);
                            count++;
                            byte[] head = r.LocalHeader();
                            output.Write(head, 0, head.Length);
                            // The source's own local header is skipped: reading starts at the data
                            // start found by Load.
                            input.Position = r.Offset;
                            for (long left = Zip.Csize(r.Cd); left > 0; )
                            {
                                // Cancellation is checked before each chunk of at most 1 MiB.
                                token.ThrowIfCancellationRequested();
                                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                                // A zero read before Csize bytes means the component is shorter
                                // than its central record says.
                                if (n <= 0) throw new EndOfStreamException(index.Id + ": the archive ends early");
                                output.Write(buffer, 0, n);
                                left -= n;
                                done += n;
                                if (progress != null) progress(done, total);
                            }
                        }
                // The central directory starts right after the last entry's data; this offset goes
                // into the end record.
                long start = output.Position;
                central.Position = 0;
                central.CopyTo(output);
                Zip.WriteEnd(output, count, start, output.Position - start);
            }
            // File.Move fails when the destination exists, so an older pack is deleted first.
            if (File.Exists(packPath))
                File.Delete(packPath);
            File.Move(temp, packPath);
        }

        public static void Extract(ComponentIndex index, FileStream file, string installDir, CancellationToken token)
        {
            // The root ends in exactly one separator, as "C:\App\", whether or not installDir had
            // one.
            string root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Lines take the form "path|flag": a folder with a trailing separator and 1, a file
            // with 0.
            List<string> added = new List<string>();
            // As in LzPack.Extract, the marker stays until the last file is in place.
            string marker = IncompleteMarker(root, index.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            // The empty marker exists before any file is touched, so Installation.Has treats the
            // component as missing until the run finishes.
            File.WriteAllText(marker, "");
            try
            {
                byte[] buffer = new byte[1048576];
                foreach (LzRow r in index.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    string target = LzPack.Target(root, r);
                    if (r.Kind == 'D')
                    {
                        Directory.CreateDirectory(target);
                        // A folder is recorded even if it already existed.
                        added.Add(target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "|1");
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Offset 10 of the central record holds the method: 0 is stored and 8 is
                    // deflate, the only two unpacked here.
                    ushort method = BitConverter.ToUInt16(r.Cd, 10);
                    if (method != 0 && method != 8)
                        throw new InvalidDataException("unsupported compression for " + Zip.RelativePath(r.Cd));
                    // Data goes to a side file first, so an installed file is touched only after
                    // the new bytes passed the CRC check.
                    string tmp = target + ".websetup";
                    // The shared stream is repositioned for each row. The DeflateStream leaves it
                    // open, so later rows can still read it.
                    file.Position = r.Offset;
                    uint crc;
                    // Both branches copy Size uncompressed bytes: from the inflater for deflate,
                    // or directly from the file, where stored size equals compressed size.
                    if (method == 8)
                        using (DeflateStream inflate = new DeflateStream(file, CompressionMode.Decompress, true))
                            crc = Copy(inflate, tmp, r.Size, buffer);
                    else
                        crc = Copy(file, tmp, r.Size, buffer);
                    // A file whose CRC differs never replaces the installed one, nor stays beside it.
                    if (crc != Zip.Crc(r.Cd))
                    {
                        File.Delete(tmp);
                        throw new InvalidDataException("CRC mismatch for " + Zip.RelativePath(r.Cd));
                    }
                    LzPack.Replace(tmp, target);
                    added.Add(target + "|0");
                }
            }
            finally
            {
                // Runs on failure and cancellation too, so files already placed are still listed
                // for uninstall.
                RegisterForUninstall(root, added);
            }
            // Reached only when every row succeeded; any exception leaves the marker behind.
            File.Delete(marker);
        }

        /// <summary>
        /// Root "C:\App\" and id "core" give "C:\App\websetup\core.incomplete".
        /// </summary>
        public static string IncompleteMarker(string root, string id)
        {
            return Path.Combine(root, Folder, id + ".incomplete");
        }

        /// <summary>
        /// Copies the whole source file. On a CRC mismatch it deletes the copy and throws the
        /// message followed by the source path.
        /// </summary>
        public static void CopyFile(string source, string target, uint crc, byte[] buffer, string message)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                if (Copy(input, target, input.Length, buffer) != crc)
                {
                    File.Delete(target);
                    throw new InvalidDataException(message + source);
                }
        }

        // Adds the "path|flag" entries to the list that an uninstall removes.
        public static void RegisterForUninstall(string root, List<string> added)
        {
            // An empty list creates neither the folder nor the file.
            if (added.Count == 0) return;
            string list = Path.Combine(root, Folder, "uninstall.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            // Lines are appended, so the lists of several components and runs build up in one
            // file.
            File.AppendAllLines(list, added, Encoding.UTF8);
        }

        // Copies count bytes of input into a new file and returns their CRC.
        private static uint Copy(Stream input, string target, long count, byte[] buffer)
        {
            Crc32 crc = new Crc32();
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                while (count > 0)
                {
                    // Reads never ask for more than count, so a stored entry stops at its own end
                    // rather than running into the next one.
                    int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                    if (n <= 0) throw new EndOfStreamException(target + ": the data ends early");
                    output.Write(buffer, 0, n);
                    crc.Update(buffer, 0, n);
                    count -= n;
                }
            // The CRC covers exactly the bytes written, which is what the callers compare with the
            // central record's CRC.
            return crc.Value;
        }
    }
}
