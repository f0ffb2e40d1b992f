using System;
using System.IO;
using System.Text;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    public sealed class ManifestTests
    {
        [Fact]
        public void LoadAcceptsTheSignedManifest()
        {
            using (Release release = new Release())
            {
                Manifest manifest = Manifest.Load(new[] { release.Manifest });
                Assert.Equal(release.DisplayName, manifest.InstalledDisplayName);
                Assert.Equal("LiteSetup.exe", manifest.Installer.File);
                Assert.Equal(new[] { "core.zip", "browser.zip", "extras.zip" }, manifest.Components.ConvertAll(c => c.File));
            }
        }

        // Altered, signed with a key that is not built in, or not signed at all: never read.
        [Fact]
        public void AlteredUnknownKeyOrUnsignedManifestIsRefused()
        {
            using (Release release = new Release())
            {
                var altered = release.Envelope();
                altered["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Release.Payload(altered).Replace("1.0.0", "1.0.1")));
                Assert.Throws<SignatureException>(() => ManifestSignature.Open(Json(altered)));

                var unknown = release.Envelope();
                unknown["keyId"] = "another-key";
                Assert.Contains("unknown key", Assert.Throws<SignatureException>(() => ManifestSignature.Open(Json(unknown))).Message);

                File.WriteAllText(release.Manifest, Release.Payload(release.Envelope()));
                Assert.Throws<SignatureException>(() => Manifest.Load(new[] { release.Manifest }));
            }
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value));
        }

        // Another version's cache goes; another setup's recent cache and a folder without the
        // marker stay.
        [Fact]
        public void SessionLoadMakesItsCacheAndRemovesOtherVersions()
        {
            using (Release release = new Release())
            {
                string old = Folder(release.Cache, "Lite-en-0.9.0", true);
                string other = Folder(release.Cache, "Pro-en-1.0.0", true);
                string unmarked = Folder(release.Cache, "Lite-en-0.8.0", false);
                Session session = release.Load();
                Assert.Equal(release.CacheDir, session.CacheDir);
                Assert.True(File.Exists(Path.Combine(session.CacheDir, "websetup.cache")));
                Assert.True(File.Exists(Path.Combine(session.CacheDir, "manifest.json")));
                Assert.False(Directory.Exists(old));
                Assert.True(Directory.Exists(other));
                Assert.True(Directory.Exists(unmarked));
            }
        }

        private static string Folder(string root, string name, bool marked)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "part.zip"), "x");
            if (marked) File.WriteAllText(Path.Combine(path, "websetup.cache"), "");
            return path;
        }
    }
}
