/*
 * Parses a component file: an 8-byte magic, a 4-byte index length, a deflate-compressed UTF-8
 * index, then the packed LZMA streams. The index is tab-separated text: a header naming the
 * component, S lines describing streams, and D, F and A lines that become rows, each carrying a
 * base64 record read by Zip helpers. F rows locate bytes inside a decoded stream, and A rows name
 * another component that holds them. Load rejects F rows that fall outside their stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CyneRex.WebSetup
{
    internal sealed class LzComponent
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ZPWSLZ1\n");
        public const int LzmaDict = 1 << 24;

        public string Id;
        public string FilePath;
        public List<LzStreamInfo> Streams = new List<LzStreamInfo>();
        public List<LzRow> Rows = new List<LzRow>();

        public static bool IsLz(FileStream f)
        {
            var m = new byte[8];
            f.Position = 0;
            // A file shorter than 8 bytes returns false instead of throwing.
            return f.Read(m, 0, 8) == 8 && m.SequenceEqual(Magic);
        }

        public static LzComponent Load(string id, string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Load(id, f);
        }

        public static LzComponent Load(string id, FileStream f)
        {
            if (!IsLz(f)) throw new InvalidDataException(id + ": not an LZMA component");
            var len = new byte[4];
            Zip.ReadAt(f, 8, len, 4);
            // BitConverter reads the length in the machine's byte order.
            int indexLen = BitConverter.ToInt32(len, 0);
            var deflated = new byte[indexLen];
            Zip.ReadAt(f, 12, deflated, indexLen);
            string text;
            using (var d = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
            using (var r = new StreamReader(d, Encoding.UTF8))
                text = r.ReadToEnd();
            // S-line offsets are relative to the first byte after the index, so adding this makes
            // LzStreamInfo.Offset a position in the file.
            long streamsStart = 12 + indexLen;

            var c = new LzComponent { Id = id, FilePath = f.Name };
            var lines = text.Split('\n');
            // The header must be the tag, version 1 and this component's own id, separated by
            // tabs; empty lines after it are skipped below.
            if (lines.Length == 0 || lines[0] != "#websetup-lzma\t1\t" + id)
                throw new InvalidDataException(id + ": unsupported component index");
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                var p = lines[i].Split('\t');
                switch (p[0])
                {
                    case "S":
                        c.Streams.Add(new LzStreamInfo
                        {
                            Number = int.Parse(p[1]), X86 = p[2] == "x86",
                            Offset = streamsStart + long.Parse(p[3]),
                            Packed = long.Parse(p[4]), Raw = long.Parse(p[5])
                        });
                        break;
                    case "D":
                        c.Rows.Add(new LzRow { Kind = 'D', Cd = Convert.FromBase64String(p[1]) });
                        break;
                    case "F":
                        c.Rows.Add(new LzRow { Kind = 'F', Stream = int.Parse(p[1]),
                            Offset = long.Parse(p[2]), Size = long.Parse(p[3]), Cd = Convert.FromBase64String(p[4]) });
                        break;
                    case "A":
                        c.Rows.Add(new LzRow { Kind = 'A', SourceComponent = p[1],
                            SourceName = Convert.FromBase64String(p[2]), Cd = Convert.FromBase64String(p[3]) });
                        break;
                    default:
                        throw new InvalidDataException(id + ": bad index line");
                }
            }
            foreach (var e in c.Rows)
            {
                // D rows carry no bytes; the other rows take their size from the Cd record. An F
                // row at offset 900 with size 200, in a stream whose Raw is 1000, is rejected
                // because 1100 > 1000.
                e.Size = e.Kind == 'D' ? 0 : Zip.Usize(e.Cd);
                if (e.Kind == 'F' && (e.Stream < 0 || e.Stream >= c.Streams.Count
                    || e.Offset + e.Size > c.Streams[e.Stream].Raw))
                    throw new InvalidDataException(id + ": index points outside its streams");
            }
            return c;
        }

        // The entries whose bytes lie in s, in stream order.
        public List<LzRow> RowsOf(LzStreamInfo s)
        {
            // Matches on Number, not list position, while Load checks Stream against list position;
            // the two only agree when Number equals the index.
            return Rows.Where(r => r.Kind == 'F' && r.Stream == s.Number).OrderBy(r => r.Offset).ToList();
        }
    }

    internal sealed class LzStreamInfo
    {
        public int Number;
        public bool X86;
        public long Offset;      // within the file
        /// <summary>
        /// Packed is the compressed length in the file; Raw is the decoded length that F rows must
        /// fit inside.
        /// </summary>
        public long Packed, Raw;
    }

    internal sealed class LzRow
    {
        /// <summary>
        /// 'D', 'F' or 'A', taken from the first field of the index line.
        /// </summary>
        public char Kind;
        public byte[] Cd;
        public int Stream;
        public long Offset, Size;         // Size filled in from Cd
        public string SourceComponent;    // alias: the component holding the bytes
        public byte[] SourceName;
        public long PackOffset;
        public byte[] LocalHeader() { return Zip.LocalHeaderFromCd(Cd); }
    }
}
