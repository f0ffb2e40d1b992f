using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CyneRex.WebSetup
{
    // One run of the setup: the manifest, the cache folder of it, and what it is doing.
    internal sealed class Session
    {
        public readonly Options Options;
        public readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        public Manifest Manifest;
        public Installation Installed;
        public string CacheDir;
        public volatile string Phase;
        public Downloader Downloader;
        public long BuildDone, BuildTotal;

        public Session(Options options)
        {
            Options = options;
        }

        // Marks a folder as a web setup cache, so a later run may remove it.
        const string CacheMarker = "websetup.cache";

        public void Load()
        {
            Manifest = Manifest.Load(Options.Manifests);
            // Only a Lite, en manifest is accepted. Any other combination stops before a cache
            // folder is created or anything is downloaded.
            if (!string.Equals(Manifest.Edition, Config.Edition, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Manifest.Locale, Config.Locale, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("the manifest is for " + Manifest.Edition + " " + Manifest.Locale
                    + ", this web setup installs " + Config.Edition + " " + Config.Locale);
            }
            // The UI locale follows the manifest, which the check above has just limited to en.
            S.UseLocale(Manifest.Locale);

            // The folder name is Edition-Locale-Version. RemoveStaleCaches relies on this prefix
            // to tell another version of this setup from another setup.
            CacheDir = Path.Combine(Options.CacheRoot, Manifest.Edition + "-" + Manifest.Locale + "-" + Manifest.Version);
            Directory.CreateDirectory(CacheDir);
            // The marker is written before the stale sweep runs, so a folder is marked from the
            // moment it exists.
            File.WriteAllText(Path.Combine(CacheDir, CacheMarker), Config.Edition + " " + Config.Locale + "\n");
            RemoveStaleCaches();

            // A download or build writes a .tmp file that is left over only by cancelling or by a crash.
            foreach (string partial in Directory.GetFiles(CacheDir, "*.tmp"))
            {
                Log.Write("removing an unfinished {0}", Path.GetFileName(partial));
                TryDelete(partial);
            }
            // The manifest is written after the leftover .tmp files are removed and is overwritten
            // on every run.
            File.WriteAllText(Path.Combine(CacheDir, "manifest.json"), Manifest.Json, Encoding.UTF8);

            // An explicit target takes precedence over looking up the registered installation by
            // display name.
            Installed = !string.IsNullOrEmpty(Options.Target) ? Installation.FromTarget(Options.Target)
                                                               : Installation.Find(Manifest.InstalledDisplayName);
            Log.Write("installed: {0}", Installed == null ? "no" : Installed.Location + (Installed.Trusted ? "" : " (not trusted for adding components)"));
        }

        public List<Component> Resolve(string spec)
        {
            List<Component> result = new List<Component>();
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null spec means "default". Commas, semicolons and spaces all separate ids, and
            // empty entries are dropped.
            foreach (string part in (spec ?? "default").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                wanted.Add(part);
            foreach (Component c in Manifest.Components)
            {
                // Required components are always included. "all" adds every component, "default"
                // adds those flagged Default, and ids match without regard to case. Result order
                // follows the manifest, and duplicates in the spec have no effect.
                if (c.Required || wanted.Contains("all") || wanted.Contains(c.Id) || (wanted.Contains("default") && c.Default))
                    result.Add(c);
            }
            return result;
        }

        public long DiskNeeded(IList<Component> components, bool withInstaller)
        {
            long zips = components.Sum(c => c.Size);
            long archivesOnDisk = components.Sum(c => c.PackBytes);
            long unpacked = components.Sum(c => c.UnpackedSize);
            // withInstaller: the cache (archives + prepared installer) and the install land on one drive.
            return withInstaller ? zips + archivesOnDisk + unpacked + Manifest.Installer.Size + (64L << 20) : zips + unpacked;
        }

        // Fails before a download of hundreds of megabytes on a target the install would then refuse.
        // A full install lands wherever the operator decided; adding components lands on the
        // installation drive, while the cache can still live on a drive of its own.
        public void CheckDisk(IList<Component> components, bool withInstaller)
        {
            DriveInfo cacheDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(CacheDir)));
            // Without an existing installation, adding components is not possible, so the check
            // falls back to the combined single-drive figure.
            if (withInstaller || Installed == null)
            {
                Require(cacheDrive, DiskNeeded(components, withInstaller));
                return;
            }
            long downloads = components.Sum(c => c.Size), unpacked = components.Sum(c => c.UnpackedSize);
            DriveInfo installDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Installed.Location)));
            // Drives are compared by root name. When both resolve to the same root, the downloads
            // and the unpacked files must fit together.
            if (string.Equals(cacheDrive.Name, installDrive.Name, StringComparison.OrdinalIgnoreCase))
                Require(cacheDrive, downloads + unpacked);
            else
            {
                Require(cacheDrive, downloads);
                Require(installDrive, unpacked);
            }
        }

        static void Require(DriveInfo drive, long need)
        {
            if (drive.AvailableFreeSpace < need) throw new DiskSpaceException(drive.Name.TrimEnd('\\'), need, drive.AvailableFreeSpace);
        }

        string ZipPath(Component c) { return Path.Combine(CacheDir, c.File); }

        string StatePath { get { return Path.Combine(CacheDir, "pack.state"); } }

        string StateFor(IList<Component> components)
        {
            return string.Join("\n", components.Select((c) => c.Id + " " + c.Sha256))
                 + "\n" + Manifest.Installer.Sha256;
        }

        // Online setup: fetch the installer and the selected component zips, then build the pack.
        public string PrepareInstaller(IList<Component> components)
        {
            string exe = Path.Combine(CacheDir, Manifest.Installer.File);
            string pack = Path.Combine(CacheDir, Manifest.PackFile);
            // A pack left by an earlier run: pack.state is what it was built from,
            // and the pack itself is no proof that it was finished.
            if (File.Exists(pack) && File.Exists(exe) && File.Exists(StatePath) && File.ReadAllText(StatePath) == StateFor(components))
            {
                if (InstallerIntact(exe))
                {
                    Log.Write("reusing the prepared installer");
                    return exe;
                }
                Log.Write("the prepared installer does not match the manifest; preparing again");
                TryDelete(exe);
            }
            // The state file goes before anything is rebuilt, so a run that stops midway leaves no
            // record claiming the old pack still fits.
            if (File.Exists(StatePath)) File.Delete(StatePath);

            List<DownloadJob> jobs = new List<DownloadJob>();
            jobs.Add(new DownloadJob { Title = "installer", Urls = Manifest.UrlsFor(Manifest.Installer),
                Path = exe, Size = Manifest.Installer.Size, Sha256 = Manifest.Installer.Sha256 });
            jobs.AddRange(components.Select((c) => Job(c)));
            Download(jobs);
            // The signature is checked right after the download and before any time is spent
            // building the pack.
            InstallerSignature.Check(exe);

            Phase = S.Building;
            Stopwatch w = Stopwatch.StartNew();
            Action<long, long> report = (done, total) => { BuildDone = done; BuildTotal = total; };
            try
            {
                // All components must share one format, because the pack is built by a single
                // builder. A mix fails before anything is written.
                if (components.All(c => c.Lzma))
                    LzPack.Build(components.Select((Component c) => LzComponent.Load(c.Id, ZipPath(c))).ToList(), pack, report, Cancel.Token);
                else if (components.Any(c => c.Lzma))
                    throw new InvalidDataException("the manifest mixes component formats");
                else
                    PackBuilder.Build(components.Select((Component c) => ComponentIndex.Load(c.Id, ZipPath(c))).ToList(), pack, report, Cancel.Token);
            }
            catch
            {
                // A cancelled or failed build would leave the incomplete pack holding gigabytes of disk.
                TryDelete(pack + ".tmp");
                throw;
            }
            Log.Write("pack built in {0:0.0}s: {1} bytes", w.Elapsed.TotalSeconds, new FileInfo(pack).Length);
            // pack.state is written only after the build returns, so its presence marks a finished
            // pack.
            File.WriteAllText(StatePath, StateFor(components));
            return exe;
        }

        // Forgets the built pack and removes it, keeping the downloaded files.
        public void DropPack()
        {
            if (File.Exists(StatePath)) TryDelete(StatePath);
            string pack = Path.Combine(CacheDir, Manifest.PackFile);
            // a setup that will not run again must not leave the largest file behind
            if (File.Exists(pack))
            {
                long freed = new FileInfo(pack).Length;
                TryDelete(pack);
                Log.Write("setup was not completed: removed the .pack ({0} bytes), kept the downloaded files", freed);
            }
        }

        DownloadJob Job(Component c)
        {
            return new DownloadJob { Title = c.Title, Urls = Manifest.UrlsFor(c), Path = ZipPath(c), Size = c.Size, Sha256 = c.Sha256 };
        }

        void Download(List<DownloadJob> jobs)
        {
            Phase = S.Downloading;
            Stopwatch w = Stopwatch.StartNew();
            Downloader = new Downloader(jobs, Cancel.Token);
            Downloader.Run();
            Log.Write("downloaded {0} files, {1} bytes in {2:0.0}s", jobs.Count, Downloader.Total, w.Elapsed.TotalSeconds);
        }

        bool InstallerIntact(string exe)
        {
            // A 1 MB buffer lets the whole installer be hashed in large reads.
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return fs.Length == Manifest.Installer.Size && string.Equals(Downloader.Sha256(fs), Manifest.Installer.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // Starts the verified installer; a declined UAC prompt becomes an ElevationCancelledException.
        public Process StartInstaller(string exe)
        {
            Phase = S.Launching;
            // The hash and signature are checked again at launch, because the cached file may have
            // changed since it was prepared or reused.
            if (!InstallerIntact(exe)) throw new InvalidDataException("the installer does not match the signed manifest");
            InstallerSignature.Check(exe);
            ProcessStartInfo start = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = CacheDir };
            // With -1, any process may take the foreground, so the elevated installer's window can
            // come to the front.
            Native.AllowSetForegroundWindow(-1);
            Process p;
            try { p = Process.Start(start); }
            catch (Win32Exception e) { if (e.NativeErrorCode == 1223) throw new ElevationCancelledException(); throw; }
            if (p == null) throw new IOException("the installer did not start");
            Log.Write("installer started");
            return p;
        }

        // Waits for the installer's main window until the timeout passes or the installer exits.
        public IntPtr WaitForWindow(Process installer, TimeSpan timeout)
        {
            Stopwatch w = Stopwatch.StartNew();
            // The handle is polled every 200 ms. A process that exits without showing a window
            // ends the wait early with IntPtr.Zero.
            while (w.Elapsed < timeout && !installer.HasExited)
            {
                // Refresh is needed on each pass, because Process caches MainWindowHandle after
                // the first read.
                installer.Refresh();
                IntPtr wnd = installer.MainWindowHandle;
                if (wnd != IntPtr.Zero)
                {
                    Log.Write("installer window after {0:0.0}s", w.Elapsed.TotalSeconds);
                    return wnd;
                }
                Thread.Sleep(200);
            }
            Log.Write("no installer window after {0:0.0}s", w.Elapsed.TotalSeconds);
            return IntPtr.Zero;
        }

        public int RunInstaller(string exe)
        {
            Process p = StartInstaller(exe);
            p.WaitForExit();
            Log.Write("installer exited with code {0}", p.ExitCode);
            return p.ExitCode;
        }

        // What the cache holds, to the byte while downloads are going:
        // the finished files and the bytes of the ones that are not
        public long CacheBytes()
        {
            try
            {
                if (CacheDir == null || !Directory.Exists(CacheDir)) return 0;
                long total = 0;
                var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // While downloading, running or started jobs are counted by their Done bytes.
                // Their final and .part files are then skipped, so no byte is counted twice.
                if (Phase == S.Downloading && Downloader is Downloader d)
                {
                    foreach (DownloadJob job in d.Jobs)
                    {
                        long n = Interlocked.Read(ref job.Done);
                        // Done is written by the download threads, so it is read through
                        // Interlocked to get a whole 64-bit value.
                        if (job.Active || n != 0) { total += n; covered.Add(Path.GetFileName(job.Path)); covered.Add(Path.GetFileName(job.Path) + ".part"); }
                    }
                }
                foreach (FileInfo f in new DirectoryInfo(CacheDir).EnumerateFiles())
                    if (!covered.Contains(f.Name) && !f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) total += f.Length;
                return total;
            }
            catch (Exception) { return 0; }
        }

        // A cache left by an earlier run costs gigabytes of disk. One of another version of this
        // edition and locale goes at once; one of another setup goes only after 30 days untouched,
        // as that setup may still be running. A folder not marked as a setup cache is never taken.
        void RemoveStaleCaches()
        {
            string own = Path.GetFullPath(CacheDir).TrimEnd('\\');
            string ours = Manifest.Edition + "-" + Manifest.Locale + "-";
            string[] all;
            try { all = Directory.GetDirectories(Options.CacheRoot); }
            catch (Exception e) { Log.Write("old downloads: {0}", e.Message); return; }
            foreach (string dir in all)
            {
                try
                {
                    string full = Path.GetFullPath(dir).TrimEnd('\\');
                    // The cache of this run is skipped even though it carries the marker.
                    if (string.Equals(full, own, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(Path.Combine(full, CacheMarker))) continue;
                    // A reparse point is never followed, so a recursive delete cannot reach
                    // outside the cache root.
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;  // never follow a link out of the cache

                    FileInfo[] files = new DirectoryInfo(full).GetFiles("*", SearchOption.AllDirectories);
                    // Age is taken from the newest file anywhere in the tree. An empty folder
                    // falls back to its own write time.
                    DateTime newest = files.Length > 0 ? files.Max(f => f.LastWriteTimeUtc) : Directory.GetLastWriteTimeUtc(full);
                    // Another version of this edition and locale shares the "Edition-Locale-"
                    // prefix and is removed at once, whatever its age.
                    bool otherProduct = !Path.GetFileName(full).StartsWith(ours, StringComparison.OrdinalIgnoreCase);
                    if (otherProduct && (DateTime.UtcNow - newest) < TimeSpan.FromDays(30)) continue;   // a recent run of another setup

                    Directory.Delete(full, true);
                    // The sizes come from the list taken before the delete, so the logged total is
                    // still available.
                    Log.Write("removed an old download {0} ({1} bytes)", full, files.Sum(f => f.Length));
                }
                catch (Exception e) { Log.Write("old download {0}: {1}", dir, e.Message); }
            }
        }

        // The selected packages the found installation lacks; null when nothing is installed.
        public List<Component> Missing(IList<Component> selection)
        {
            if (Installed == null) return null;
            List<Component> missing = selection.Where((c) => !Installed.Has(c)).ToList();
            // An empty list means everything selected is already present. A non-empty list on an
            // untrusted installation is still returned; this only logs that the caller will use
            // the full installer.
            if (missing.Count > 0 && !Installed.Trusted)
            {
                Log.Write("{0} lacks {1}, but is not trusted for adding them: running the full installer",
                    Installed.Location, string.Join(",", missing.Select(c => c.Id)));
            }
            return missing;
        }

        // Whether a just-finished installation is registered and already holds the selected packages.
        public bool InstalledNow(IList<Component> selection)
        {
            // The installation is looked up again, since the installer may have just registered or
            // moved it.
            Installed = Installation.Find(Manifest.InstalledDisplayName);
            if (Installed == null) return false;
            List<Component> missing = selection.Where((c) => !Installed.Has(c)).ToList();
            if (missing.Count == 0) return true;
            Log.Write("{0} is registered, but lacks {1}", Installed.Location, string.Join(",", missing.Select(c => c.Id)));
            return false;
        }

        // The per-run cache can hold gigabytes.
        public bool Cleanup()
        {
            try
            {
                if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true);
                Log.Write("cache removed");
                return true;
            }
            catch (Exception e)
            {
                Log.Write("cache cleanup: {0}", e.Message);
                return false;
            }
        }

        public bool HasCache() { return CacheDir != null && Directory.Exists(CacheDir); }

        public void AddComponents(IList<Component> components)
        {
            Download(components.Select((c) => Job(c)).ToList());
            Phase = S.Applying;
            // Every component is applied before any zip is deleted. A failure midway therefore
            // keeps all downloads for a retry.
            foreach (Component c in components) Apply(c, Installed.Location, Cancel.Token);
            foreach (Component c in components) TryDelete(ZipPath(c));
        }

        void Apply(Component c, string target, CancellationToken token)
        {
            using (FileStream zip = new FileStream(ZipPath(c), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // Each zip is checked again against its size and hash right before it is extracted
                // into the installation.
                if (zip.Length != c.Size || !string.Equals(Downloader.Sha256(zip), c.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(c.Id + ": component file is damaged");
                if (LzComponent.IsLz(zip))
                    LzPack.Extract(LzComponent.Load(c.Id, zip), zip, target, token);
                else
                    PackBuilder.Extract(ComponentIndex.Load(c.Id, zip), zip, target, token);
            }
            Log.Write("{0} installed into {1}", c.Id, target);
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Log.Write("delete {0}: {1}", path, e.Message); }
        }
    }

    internal sealed class DiskSpaceException : Exception
    {
        public readonly string Drive;
        public readonly long Needed, Free;

        public DiskSpaceException(string drive, long needed, long free)
            : base("not enough space on " + drive + ": " + needed + " bytes needed, " + free + " free")
        {
            Drive = drive;
            Needed = needed;
            Free = free;
        }
    }

    // The visitor declined the elevation prompt of the installer.
    internal sealed class ElevationCancelledException : Exception
    {
        public ElevationCancelledException() : base("the installer was not allowed to run elevated") { }
    }
}
