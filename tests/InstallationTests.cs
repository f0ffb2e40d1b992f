/*
 * These tests check how Installation finds a registered folder and decides whether it is trusted
 * and which components it holds. Each test works inside a using Release block. Register, Probes
 * and temporary folders set up the state that Installation.Find, FromTarget, Has and the Session's
 * Missing and InstalledNow then read.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    // How the setup finds an installation and tells what it holds.
    public sealed class InstallationTests
    {
        [Fact]
        public void FindTrustsOnlyAMachineWideRecordWhoseFolderExists()
        {
            using (Release release = new Release())
            {
                string folder = Temp.Folder();
                // A record written under the current user's hive is found but not trusted. The
                // one-argument Register below produces a record that Find trusts.
                release.Register(folder, Registry.CurrentUser);
                Installation found = Installation.Find(release.DisplayName);
                Assert.Equal(folder, found.Location);
                Assert.False(found.Trusted);

                release.Register(folder);
                Assert.True(Installation.Find(release.DisplayName).Trusted);

                // Once the folder is gone, both lookups return null even though the record
                // remains.
                Directory.Delete(folder);
                Assert.Null(Installation.Find(release.DisplayName));
                Assert.Null(Installation.FromTarget(folder));
            }
        }

        [Fact]
        public void HasNeedsTheProbeAndNoIncompleteMarker()
        {
            using (Release release = new Release())
            {
                Component core = release.Published().Find("core");
                Installation target = Installation.FromTarget(Temp.Folder());
                // A folder named directly as the target is trusted.
                Assert.True(target.Trusted);
                Assert.False(target.Has(core));
                release.Probes(target.Location, "core");
                Assert.True(target.Has(core));
                // The marker's parent folder may not exist yet, so it is created before the marker
                // file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(PackBuilder.IncompleteMarker(target.Location, "core")));
                File.WriteAllText(PackBuilder.IncompleteMarker(target.Location, "core"), "");
                Assert.False(target.Has(core));
            }
        }

        [Fact]
        public void MissingAndInstalledNowFollowTheRegisteredInstallation()
        {
            using (Release release = new Release())
            {
                Session session = release.Load();
                // With nothing registered, Missing returns null and InstalledNow is false. With
                // only core probed, Missing lists browser until its probe exists too.
                var selection = session.Resolve(null);
                Assert.Null(session.Missing(selection));
                Assert.False(session.InstalledNow(selection));

                string folder = Temp.Folder();
                release.Register(folder);
                release.Probes(folder, "core");
                Assert.False(session.InstalledNow(selection));
                Assert.Equal(new[] { "browser" }, session.Missing(selection).Select(c => c.Id));
                release.Probes(folder, "browser");
                Assert.True(session.InstalledNow(selection));
                Assert.Empty(session.Missing(selection));
            }
        }
    }
}
