/*
 * Checks the installer pack and component extraction for both archive formats. It verifies that
 * the pack holds every selected file byte for byte, that a changed CRC or an entry path leaving
 * the target is refused, and that a cancelled build leaves no partial files. The CRC test edits
 * the published archive directly: by ZIP central directory offsets for zip, and by rewriting the
 * deflated index for the other format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    // The installer's pack and the unpacking of components, for both archive formats.
    public sealed class PackTests
    {
        [Theory]
        [InlineData("zip")]
        [InlineData("lzma")]
        public void PackIsAZipHoldingEverySelectedFile(string format)
        {
            using (Release release = new Release(format))
            {
                Session session = release.Load();
                session.PrepareInstaller(session.Resolve("all"));
                // Keys are paths inside an installation, and values are the sample files to
                // compare against.
                List<KeyValuePair<string, string>> files = Release.Files("core", "browser", "extras").ToList();
                using (ZipArchive pack = ZipFile.OpenRead(Path.Combine(session.CacheDir, "Lite.pack")))
                {
                    foreach (var file in files)
                        using (Stream entry = pack.GetEntry(file.Key).Open())
                        using (MemoryStream bytes = new MemoryStream())
                        {
                            entry.CopyTo(bytes);
                            Assert.Equal(File.ReadAllBytes(file.Value), bytes.ToArray());
                        }
                    // Directory entries end in '/' and are not counted, so the pack holds exactly
                    // the selected files.
                    Assert.Equal(files.Count, pack.Entries.Count(e => !e.FullName.EndsWith("/")));
                }
            }
        }

        // Damaged data fails its CRC, and the component keeps its incomplete marker.
        [Theory]
        [InlineData("zip")]
        [InlineData("lzma")]
        public void DamagedComponentIsRefusedAndStaysIncomplete(string format)
        {
            using (Release release = new Release(format))
            {
                // The lzma format publishes its component archive with the .zpc extension.
                string archive = Path.Combine(release.Folder, format == "zip" ? "extras.zip" : "extras.zpc");
                // The CRC recorded for the first file changes; its data stays intact.
                byte[] data = File.ReadAllBytes(archive);
                if (format == "zip")
                {
                    // With no archive comment, the end-of-central-directory record is the last 22
                    // bytes, and its offset 16 holds where the central directory starts.
                    long at = BitConverter.ToUInt32(data, data.Length - 22 + 16);
                    // A central header is 46 fixed bytes plus a name (length at offset 28) and an
                    // extra field (length at 30); names ending in '/' are directories and are
                    // skipped, so at lands on the first file.
                    while (data[at + 46 + BitConverter.ToUInt16(data, (int)at + 28) - 1] == '/')
                        at += 46 + BitConverter.ToUInt16(data, (int)at + 28) + BitConverter.ToUInt16(data, (int)at + 30);
                    // Offset 16 of a central header is the CRC-32, and flipping bit 0x40 makes it
                    // disagree with the intact data.
                    data[at + 16] ^= 0x40;
                    File.WriteAllBytes(archive, data);
                }
                else
                {
                    // The index is deflated text with a base64 central record in the last field of
                    // each row; stream offsets count from its end, so its length may change.
                    int length = BitConverter.ToInt32(data, 8);
                    // The header holds the index length at bytes 8 to 11 and the deflated index
                    // from byte 12.
                    string index = new StreamReader(new DeflateStream(new MemoryStream(data, 12, length), CompressionMode.Decompress)).ReadToEnd();
                    List<string> lines = index.Split('\n').ToList();
                    // The first row starting with F and a tab is taken as the file row to damage.
                    int row = lines.FindIndex(l => l.StartsWith("F\t"));
                    List<string> fields = lines[row].Split('\t').ToList();
                    byte[] cd = Convert.FromBase64String(fields.Last());
                    // The decoded record is a ZIP central header, so offset 16 is again the CRC.
                    cd[16] ^= 0x40;
                    fields[fields.Count - 1] = Convert.ToBase64String(cd);
                    lines[row] = string.Join("\t", fields);
                    MemoryStream deflated = new MemoryStream();
                    using (StreamWriter writer = new StreamWriter(new DeflateStream(deflated, CompressionMode.Compress)))
                        writer.Write(string.Join("\n", lines));
                    // Read only after the writer is disposed, because the deflate stream writes
                    // its last block on close.
                    byte[] packed = deflated.ToArray();
                    using (FileStream file = File.Create(archive))
                    {
                        // The first 8 header bytes stay, then the new index length and index
                        // follow, then everything after the old index unchanged.
                        file.Write(data, 0, 8);
                        file.Write(BitConverter.GetBytes(packed.Length), 0, 4);
                        file.Write(packed, 0, packed.Length);
                        file.Write(data, 12 + length, data.Length - 12 - length);
                    }
                }
                string target = Temp.Folder();
                using (FileStream file = File.OpenRead(archive))
                {
                    Exception e = Assert.Throws<InvalidDataException>(() =>
                    {
                        if (format == "zip") PackBuilder.Extract(ComponentIndex.Load("extras", file), file, target, CancellationToken.None);
                        else LzPack.Extract(LzComponent.Load("extras", file), file, target, CancellationToken.None);
                    });
                    Assert.StartsWith("CRC mismatch", e.Message);
                }
                // The failed extraction leaves the incomplete marker, and the installation must
                // not report the component as present.
                Assert.True(File.Exists(PackBuilder.IncompleteMarker(target, "extras")));
                Assert.False(Installation.FromTarget(target).Has(release.Published().Find("extras")));
            }
        }

        [Fact]
        public void EntryOutsideTheInstallFolderIsRefused()
        {
            // A zip whose only entry name climbs one level above the folder it is extracted into.
            string zip = Path.Combine(Temp.Folder(), "evil.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open()))
                writer.Write("outside");
            string target = Path.Combine(Temp.Folder(), "app");
            using (FileStream file = File.OpenRead(zip))
            {
                Exception e = Assert.Throws<InvalidDataException>(() =>
                    PackBuilder.Extract(ComponentIndex.Load("evil", file), file, target, CancellationToken.None));
                Assert.Contains("escapes the install directory", e.Message);
            }
            // That entry would land next to target, so nothing may exist there afterwards.
            Assert.False(File.Exists(Path.Combine(target, "..", "evil.txt")));
        }

        [Fact]
        public void CancelledBuildLeavesNoTmp()
        {
            string source = Temp.Folder();
            // 48 MiB of seeded random bytes barely compress, so the build lasts long enough for
            // the other thread to cancel it mid-way.
            byte[] noise = new byte[48 << 20];
            new Random(1).NextBytes(noise);
            File.WriteAllBytes(Path.Combine(source, "big.bin"), noise);
            // Replaces the sample's components with a single required one read from that folder.
            using (Release release = new Release("zip", d => d["components"] = new object[]
            {
                new Dictionary<string, object> { { "id", "big" }, { "title", "Big" }, { "description", "" }, { "required", true },
                    { "default", true }, { "probe", "big.bin" }, { "source", source } },
            }))
            {
                Session session = release.Load();
                // Polls until the session reports the building phase, then cancels; as a
                // background thread it does not keep the process alive.
                new Thread(() =>
                {
                    while (session.Phase != S.Building) Thread.Sleep(1);
                    session.Cancel.Cancel();
                }) { IsBackground = true }.Start();
                Assert.Throws<OperationCanceledException>(() => session.PrepareInstaller(session.Resolve(null)));
                // After cancellation, neither temporary files nor a pack remain in the cache.
                Assert.Empty(Directory.GetFiles(session.CacheDir, "*.tmp"));
                Assert.False(File.Exists(Path.Combine(session.CacheDir, "Lite.pack")));
            }
        }
    }
}
