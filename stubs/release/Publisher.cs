// Stand-in for the publisher's release tooling, which can't be had here: it turns a release
// description and its component folders into a release folder for the web setup (component
// archives, the installer stand-in and latest.json signed with the stand-in publisher key).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CyneRex.WebSetup.Stubs
{
    public static class Publisher
    {
        private const string KeyId = "stand-in-1";
        private static readonly uint[] CrcTable = MakeCrcTable();

        private sealed class Entry
        {
            public string Path;
            public string Name;     // relative, with '/', a folder ending in '/'
            public bool Folder;
            public long Size;
            public DateTime Time;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 4 || args[2] != "--format")
            {
                Console.Error.WriteLine("usage: Publisher.exe DESCRIPTION.json OUTDIR --format zip|lzma");
                return 2;
            }
            Publish(args[0], args[1], args[3]);
            return 0;
        }

        public static void Publish(string description, string outDir, string format)
        {
            if (format != "zip" && format != "lzma")
                throw new ArgumentException("format must be zip or lzma: " + format);
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(description));
            string sourceRoot = Path.GetDirectoryName(Path.GetFullPath(description));
            Directory.CreateDirectory(outDir);

            string installerName = (string)d["installer"];
            string installerPath = Path.Combine(outDir, installerName);
            File.Copy(Path.Combine(Here(), "StubInstaller.exe"), installerPath, true);
            Console.WriteLine("{0}: the installer stand-in", installerName);

            // Files of required components that later components may point at instead of
            // carrying the bytes again: SHA-256 to the component id and the entry name.
            Dictionary<string, KeyValuePair<string, byte[]>> shared = new Dictionary<string, KeyValuePair<string, byte[]>>();
            List<object> components = new List<object>();
            foreach (Dictionary<string, object> c in (object[])d["components"])
            {
                string id = (string)c["id"];
                List<Entry> entries = Scan(Path.Combine(sourceRoot, (string)c["source"]));
                string file = id + (format == "lzma" ? ".zpc" : ".zip");
                string path = Path.Combine(outDir, file);
                long packBytes = format == "lzma" ? WriteLzma(id, entries, path, shared, (bool)c["required"])
                                                  : WriteZip(entries, path);
                long unpacked = 0;
                foreach (Entry e in entries) unpacked += e.Size;

                Dictionary<string, object> m = new Dictionary<string, object>();
                m["id"] = id;
                m["title"] = c["title"];
                m["description"] = c["description"];
                m["required"] = c["required"];
                m["default"] = c["default"];
                m["probe"] = c["probe"];
                m["unpackedSize"] = unpacked;
                m["packBytes"] = packBytes;
                m["format"] = format;
                AddFile(m, path);
                components.Add(m);
                Console.WriteLine("{0}: {1} entries, {2} bytes unpacked", file, entries.Count, unpacked);
            }

            Dictionary<string, object> manifest = new Dictionary<string, object>();
            manifest["schema"] = 1;
            foreach (string key in new[] { "product", "edition", "locale", "version", "packFile", "installedDisplayName", "offlineUrl" })
                manifest[key] = d[key];
            Dictionary<string, object> installer = new Dictionary<string, object>();
            AddFile(installer, installerPath);
            manifest["installer"] = installer;
            manifest["components"] = components;

            byte[] payload = Encoding.UTF8.GetBytes(js.Serialize(manifest));
            byte[] signature = Sign(payload);
            Dictionary<string, object> envelope = new Dictionary<string, object>();
            envelope["format"] = "cynerex-websetup-signed";
            envelope["keyId"] = KeyId;
            envelope["payload"] = Convert.ToBase64String(payload);
            envelope["signature"] = Convert.ToBase64String(signature);
            File.WriteAllText(Path.Combine(outDir, "latest.json"), js.Serialize(envelope));
            Console.WriteLine("latest.json: signed with {0}", KeyId);
        }

        // CodeBase rather than Location: a test runner's shadow copy moves the assembly away from
        // the installer and key that the build put beside it.
        private static string Here()
        {
            return Path.GetDirectoryName(new Uri(typeof(Publisher).Assembly.CodeBase).LocalPath);
        }

        // The RSA SHA-256 signature of a manifest payload with the stand-in publisher key.
        public static byte[] Sign(byte[] payload)
        {
            // Provider type 24 is the one that can sign with SHA-256 on Windows.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Here(), "publisher-key.xml")));
                return rsa.SignData(payload, "SHA256");
            }
        }

        private static void AddFile(Dictionary<string, object> m, string path)
        {
            string name = Path.GetFileName(path);
            m["file"] = name;
            // A bare name resolves against the manifest's own location.
            m["url"] = name;
            m["size"] = new FileInfo(path).Length;
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path))
                m["sha256"] = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        private static List<Entry> Scan(string root)
        {
            root = Path.GetFullPath(root);
            List<Entry> entries = new List<Entry>();
            foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                entries.Add(new Entry { Path = dir, Name = Relative(root, dir) + "/", Folder = true,
                                        Time = Directory.GetLastWriteTime(dir) });
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                entries.Add(new Entry { Path = file, Name = Relative(root, file), Size = new FileInfo(file).Length,
                                        Time = File.GetLastWriteTime(file) });
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return entries;
        }

        private static string Relative(string root, string path)
        {
            return path.Substring(root.Length + 1).Replace('\\', '/');
        }

        // Returns the bytes the component adds to the pack: local header, data and central record
        // of every entry.
        private static long WriteZip(List<Entry> entries, string path)
        {
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (Entry e in entries)
                    if (e.Folder)
                        zip.CreateEntry(e.Name).LastWriteTime = e.Time;
                    else
                        zip.CreateEntryFromFile(e.Path, e.Name, CompressionLevel.Optimal);
            long bytes = 0;
            using (ZipArchive zip = ZipFile.OpenRead(path))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    int name = Encoding.UTF8.GetByteCount(e.FullName);
                    bytes += 30 + name + e.CompressedLength + 46 + name;
                }
            return bytes;
        }

        private sealed class Stored
        {
            public Entry Entry;
            public byte[] Cd;
            public string Row;      // the finished index row of a folder or an alias
            public bool X86;
            public long Offset;     // within the decoded stream
            public byte[] Data;
        }

        // Writes the .zpc container that LzComponent reads and returns the component's pack bytes.
        private static long WriteLzma(string id, List<Entry> entries, string path,
                                      Dictionary<string, KeyValuePair<string, byte[]>> shared, bool required)
        {
            Dictionary<string, byte[]> own = new Dictionary<string, byte[]>();
            List<Stored> items = new List<Stored>();
            long packBytes = 0;
            long[] streamRaw = new long[2];     // [0] .exe and .dll, [1] the rest
            bool[] streamUsed = new bool[2];
            foreach (Entry e in entries)
            {
                byte[] name = Encoding.UTF8.GetBytes(e.Name);
                packBytes += 30 + name.Length + e.Size + 46 + name.Length;
                Stored s = new Stored { Entry = e };
                items.Add(s);
                if (e.Folder)
                {
                    s.Row = "D\t" + Convert.ToBase64String(CentralRecord(name, true, e.Time, 0, 0));
                    continue;
                }
                byte[] data = File.ReadAllBytes(e.Path);
                s.Cd = CentralRecord(name, false, e.Time, Crc32(data), data.Length);
                string hash = null;
                if (data.Length > 0)
                    using (SHA256 sha = SHA256.Create())
                        hash = Convert.ToBase64String(sha.ComputeHash(data));
                byte[] source;
                KeyValuePair<string, byte[]> other;
                // Only stored files are remembered as sources, because the pack builder copies an
                // alias from a stored record.
                if (hash != null && own.TryGetValue(hash, out source))
                    s.Row = Alias(id, source, s.Cd);
                else if (hash != null && shared.TryGetValue(hash, out other))
                    s.Row = Alias(other.Key, other.Value, s.Cd);
                else
                {
                    if (hash != null)
                    {
                        own[hash] = name;
                        if (required) shared[hash] = new KeyValuePair<string, byte[]>(id, name);
                    }
                    string lower = e.Name.ToLowerInvariant();
                    s.X86 = lower.EndsWith(".exe") || lower.EndsWith(".dll");
                    int k = s.X86 ? 0 : 1;
                    s.Offset = streamRaw[k];
                    s.Data = data;
                    streamRaw[k] += data.Length;
                    streamUsed[k] = true;
                }
            }

            // Streams are numbered in the order they are listed, the x86 one first.
            int[] number = { streamUsed[0] ? 0 : -1, streamUsed[0] ? 1 : 0 };
            List<string> rows = new List<string> { "#websetup-lzma\t1\t" + id };
            List<string> packed = new List<string>();
            try
            {
                long offset = 0;
                for (int k = 0; k < 2; k++)
                {
                    if (!streamUsed[k]) continue;
                    string raw = Path.GetTempFileName();
                    try
                    {
                        using (FileStream f = File.Create(raw))
                            foreach (Stored s in items)
                                if (s.Data != null && s.X86 == (k == 0))
                                    f.Write(s.Data, 0, s.Data.Length);
                        packed.Add(Path.GetTempFileName());
                        Xz(raw, packed[packed.Count - 1], k == 0);
                    }
                    finally
                    {
                        File.Delete(raw);
                    }
                    long length = new FileInfo(packed[packed.Count - 1]).Length;
                    rows.Add(string.Join("\t", "S", number[k], k == 0 ? "x86" : "-", offset, length, streamRaw[k]));
                    offset += length;
                }
                foreach (Stored s in items)
                    rows.Add(s.Row ?? string.Join("\t", "F", number[s.X86 ? 0 : 1], s.Offset, s.Data.Length,
                                                  Convert.ToBase64String(s.Cd)));

                MemoryStream index = new MemoryStream();
                using (DeflateStream z = new DeflateStream(index, CompressionLevel.Optimal, true))
                {
                    byte[] text = Encoding.UTF8.GetBytes(string.Join("\n", rows));
                    z.Write(text, 0, text.Length);
                }
                using (FileStream f = File.Create(path))
                {
                    byte[] magic = Encoding.ASCII.GetBytes("ZPWSLZ1\n");
                    f.Write(magic, 0, magic.Length);
                    f.Write(BitConverter.GetBytes((int)index.Length), 0, 4);
                    index.WriteTo(f);
                    foreach (string p in packed)
                        using (FileStream s = File.OpenRead(p))
                            s.CopyTo(f);
                }
            }
            finally
            {
                foreach (string p in packed) File.Delete(p);
            }
            return packBytes;
        }

        private static string Alias(string component, byte[] sourceName, byte[] cd)
        {
            return string.Join("\t", "A", component, Convert.ToBase64String(sourceName), Convert.ToBase64String(cd));
        }

        private static void Xz(string raw, string packed, bool x86)
        {
            ProcessStartInfo start = new ProcessStartInfo("xz",
                "--format=raw " + (x86 ? "--x86 " : "") + "--lzma1=lc=3,lp=0,pb=2,dict=16MiB -c \"" + raw + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start))
            {
                using (FileStream f = File.Create(packed))
                    p.StandardOutput.BaseStream.CopyTo(f);
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("xz failed with exit code " + p.ExitCode);
            }
        }

        // A ZIP central-directory record of a stored entry; the pack builder fills in the offset.
        private static byte[] CentralRecord(byte[] name, bool folder, DateTime time, uint crc, long size)
        {
            byte[] cd = new byte[46 + name.Length];
            if (time.Year < 1980) time = new DateTime(1980, 1, 1);
            Put(cd, 0, 0x02014b50, 4);
            Put(cd, 4, 20, 2);
            Put(cd, 6, folder ? 10 : 20, 2);
            Put(cd, 8, 0x0800, 2);
            Put(cd, 12, (time.Hour << 11) | (time.Minute << 5) | (time.Second / 2), 2);
            Put(cd, 14, ((time.Year - 1980) << 9) | (time.Month << 5) | time.Day, 2);
            Put(cd, 16, crc, 4);
            Put(cd, 20, size, 4);
            Put(cd, 24, size, 4);
            Put(cd, 28, name.Length, 2);
            Put(cd, 38, folder ? 0x10 : 0, 4);
            Buffer.BlockCopy(name, 0, cd, 46, name.Length);
            return cd;
        }

        private static void Put(byte[] b, int at, long value, int count)
        {
            for (int i = 0; i < count; i++) b[at + i] = (byte)(value >> (8 * i));
        }

        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }
}
