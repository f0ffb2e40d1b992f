/*
 * These tests run each job of the web setup through SetupForm, as a visitor would. Window.Show
 * opens the form with parsed options, and Window.Shows is used to wait for a screen containing
 * given text and return that screen's text. Window.Click presses a button and Window.Until polls a
 * condition. Each test works inside a using Release block that supplies the manifest, packages and
 * cache. The tests then check the installed files, whether the cache folder survived, and whether
 * an installation was registered.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    // Each job of the web setup, run through its window as a visitor runs it.
    public sealed class JobTests
    {
        [Fact]
        public void InstallDownloadsBuildsRunsTheInstallerAndExitsWithZero()
        {
            using (Release release = new Release())
            {
                SetupForm form = Window.Show(release.Options());
                // A finished install closes the form by itself, and its exit code must be zero.
                Window.Until(() => form.IsDisposed);
                Assert.Equal(0, form.ExitCode);
                foreach (var file in Release.Files("core", "browser"))
                    Assert.Equal(File.ReadAllBytes(file.Value), File.ReadAllBytes(Path.Combine(release.Installed, file.Key)));
                // Extras is not part of the default selection, so its readme must not be
                // installed.
                Assert.False(File.Exists(Path.Combine(release.Installed, "extras", "readme.txt")));
                // After a successful install the cache folder is removed.
                Assert.False(Directory.Exists(release.CacheDir));
            }
        }

        [Theory]
        [InlineData("zip")]
        [InlineData("lzma")]
        public void AddComponentsUnpacksTheMissingOnesIntoTheInstallation(string format)
        {
            using (Release release = new Release(format))
            {
                string target = Temp.Folder();
                release.Register(target);
                release.Probes(target, "core");
                // The installed core is what an alias of another component copies from.
                foreach (var file in Release.Files("core"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, file.Key)));
                    File.Copy(file.Value, Path.Combine(target, file.Key), true);
                }
                // With core already installed and probed, "--components all" leaves only browser
                // and extras to unpack into the target.
                SetupForm form = Window.Show(release.Options("--components", "all"));
                Window.Shows(form, "Components are installed");
                form.Dispose();
                foreach (var file in Release.Files("browser", "extras"))
                    Assert.Equal(File.ReadAllBytes(file.Value), File.ReadAllBytes(Path.Combine(target, file.Key)));
                // No incomplete marker may remain in the websetup folder once the unpacking
                // finishes.
                Assert.Empty(Directory.GetFiles(Path.Combine(target, "websetup"), "*.incomplete"));
                Assert.False(Directory.Exists(release.CacheDir));
            }
        }

        [Fact]
        public void AlreadyInstalledDownloadsNothing()
        {
            using (Release release = new Release())
            {
                string target = Temp.Folder();
                release.Register(target);
                release.Probes(target, "core", "browser");
                SetupForm form = Window.Show(release.Options());
                Window.Shows(form, "Already installed");
                form.Dispose();
                Assert.False(Directory.Exists(release.CacheDir));
            }
        }

        [Fact]
        public void DeclinedInstallIsNotFinishedAndDeleteFilesRemovesTheCache()
        {
            using (Release release = new Release())
            {
                Environment.SetEnvironmentVariable("STUB_INSTALLER_DECLINE", "1");
                SetupForm form = Window.Show(release.Options());
                string screen = Window.Shows(form, "Setup was not completed");
                Assert.Contains("Retry", screen);
                // After a declined install, the downloaded core.zip stays in the cache but no
                // Lite.pack is left there.
                Assert.True(File.Exists(Path.Combine(release.CacheDir, "core.zip")));
                Assert.False(File.Exists(Path.Combine(release.CacheDir, "Lite.pack")));
                Window.Click(form, "Delete files");
                Window.Shows(form, "Downloaded files are deleted");
                form.Dispose();
                Assert.False(Directory.Exists(release.CacheDir));
                Assert.Null(Installation.Find(release.DisplayName));
            }
        }

        // Every failure has a screen of its own.
        [Theory]
        [InlineData("network")]
        [InlineData("signature")]
        [InlineData("checksum")]
        [InlineData("disk")]
        public void FailureShowsItsOwnScreen(string failure)
        {
            using (Release release = new Release())
            {
                // Each case changes one input from the working release, so that only the intended
                // failure occurs.
                string expected, manifest = release.Manifest;
                if (failure == "network")
                {
                    // Nothing listens on a freshly chosen free port, so fetching the manifest
                    // fails as a network error.
                    manifest = "http://127.0.0.1:" + Temp.FreePort() + "/latest.json";
                    expected = S.NetworkError;
                }
                else if (failure == "signature")
                {
                    manifest = Path.Combine(release.Folder, "unsigned.json");
                    // The payload is written without its envelope's signature, so the manifest is
                    // rejected.
                    File.WriteAllText(manifest, Release.Payload(release.Envelope()));
                    expected = S.SignatureError;
                }
                else if (failure == "checksum")
                {
                    // An installer that is not the one the manifest names never starts.
                    byte[] data = File.ReadAllBytes(Path.Combine(release.Folder, "LiteSetup.exe"));
                    // Flipping one byte keeps the installer's size but changes its hash.
                    data[400] ^= 1;
                    File.WriteAllBytes(Path.Combine(release.Folder, "LiteSetup.exe"), data);
                    expected = S.ChecksumError;
                }
                else
                {
                    // The digits are inserted in front of the existing value, so a size of 1234
                    // becomes 9000000000001234 bytes, far more than the drive holds.
                    release.Resign(json => json.Replace("\"unpackedSize\":", "\"unpackedSize\":900000000000"));
                    expected = "Not enough space on drive /";
                }
                SetupForm form = Window.Show(Options.Parse(new[] { "--manifest", manifest, "--cache", release.Cache }));
                string screen = Window.Shows(form, expected, 90);
                form.Dispose();
                Assert.Contains("Setup failed", screen);
                // No failure may leave a registered installation behind.
                Assert.Null(Installation.Find(release.DisplayName));
            }
        }

        // Open log hands the log to the shell, which the explorer stand-in on PATH reports.
        [Fact]
        public void OpenLogHandsTheLogToTheShell()
        {
            using (Release release = new Release())
            {
                string shell = Temp.Folder(), opened = Path.Combine(shell, "opened");
                // The fake explorer.exe is a shell script that runs the stub with the given
                // arguments and sends the stub's stderr to the opened file. It is made executable
                // and put first on PATH, and PATH is restored in finally.
                File.WriteAllText(Path.Combine(shell, "explorer.exe"), "#!/bin/sh\n\"" + Path.Combine(Release.Stubs, "explorer.exe") + "\" \"$@\" 2>\"" + opened + "\"\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(shell, "explorer.exe")).WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", shell + ":" + path);
                try
                {
                    Log.Init(release.Cache);
                    // An empty JSON object as the manifest leads to the signature error screen,
                    // which offers Open log.
                    File.WriteAllText(release.Manifest, "{}");
                    SetupForm form = Window.Show(release.Options());
                    Window.Shows(form, S.SignatureError);
                    Window.Click(form, "Open log");
                    Window.Until(() => File.Exists(opened) && new FileInfo(opened).Length > 0, 10);
                    form.Dispose();
                    // The opened file holds what the stub wrote to stderr, which must be the log's
                    // path.
                    Assert.Equal(Log.FilePath, File.ReadAllText(opened).Trim());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        [Fact]
        public void NoLaunchPreparesTheInstallerAndShowsItsPath()
        {
            using (Release release = new Release())
            {
                // With "--no-launch", the prepared installer's path is shown and the pack is
                // built, but nothing is installed or registered.
                SetupForm form = Window.Show(release.Options("--no-launch"));
                string exe = Path.Combine(release.CacheDir, "LiteSetup.exe");
                Window.Shows(form, exe);
                form.Dispose();
                Assert.True(File.Exists(Path.Combine(release.CacheDir, "Lite.pack")));
                Assert.Null(Installation.Find(release.DisplayName));
            }
        }

        [Fact]
        public void RenderUiDrawsAPageWithoutDownloading()
        {
            using (Release release = new Release())
            {
                string png = Path.Combine(release.Cache, "page.png");
                SetupForm form = new SetupForm(release.Options("--render-ui", png, "--page", "download"));
                // Render returns 0 and writes a file starting with the PNG signature. The cache
                // then holds only the manifest and websetup.cache, which shows that nothing was
                // downloaded.
                Assert.Equal(0, form.Render(png, "download"));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
                Assert.Equal(new[] { "manifest.json", "websetup.cache" }, Directory.GetFiles(release.CacheDir).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void UnknownOptionEndsWithExitCodeTwo()
        {
            Assert.Equal(2, Main("--manifest", "latest.json", "--bogus"));
        }

        private static int Main(params string[] args)
        {
            // Main is non-public and static, so it is reached through reflection, with the
            // arguments passed as its single string array.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        // A second copy hands over to the first one and ends at once, without a window.
        [Fact]
        public void SecondCopyEndsAtOnce()
        {
            // While this mutex is held, Main must return 0 at once and leave no form open.
            using (new Mutex(true, "CyneRex.WebSetup.Lite.en"))
            {
                Assert.Equal(0, Main("--cache", Temp.Folder()));
                Assert.Empty(Application.OpenForms);
            }
        }
    }
}
