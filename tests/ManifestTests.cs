/*
 * Checks how the setup reads its signed manifest, turns a selection string into components, and
 * reuses or clears its caches. Each test builds its own Release, which publishes the sample into
 * fresh temp folders and removes its registry records on Dispose. Manifest edits go through
 * Resign, so the signature still verifies and only the rule under test can make loading fail.
 */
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
                // Load takes an array of manifest locations, here a single file; components come
                // back in the order the sample lists them.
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
                // Only the payload changes, so the signature no longer covers these bytes and Open
                // must refuse it.
                var altered = release.Envelope();
                altered["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Release.Payload(altered).Replace("1.0.0", "1.0.1")));
                // Open reads raw envelope bytes, so the dictionary is serialized back to JSON
                // first.
                Assert.Throws<SignatureException>(() => ManifestSignature.Open(Json(altered)));

                var unknown = release.Envelope();
                // The signature itself is untouched; only the key id is changed, and the message
                // must name that cause.
                unknown["keyId"] = "another-key";
                Assert.Contains("unknown key", Assert.Throws<SignatureException>(() => ManifestSignature.Open(Json(unknown))).Message);

                // The bare payload, written without its envelope, carries no signature at all.
                File.WriteAllText(release.Manifest, Release.Payload(release.Envelope()));
                Assert.Throws<SignatureException>(() => Manifest.Load(new[] { release.Manifest }));
            }
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value));
        }

        // Names that become paths, the flags and titles, the format and the mirrors follow fixed
        // rules; a manifest that breaks one is not read.
        [Fact]
        public void ParseFollowsTheRulesForNamesFlagsTitlesAndMirrors()
        {
            using (Release release = new Release())
            {
                // Kept so that each rule violation below starts from the untouched signed
                // manifest.
                string original = File.ReadAllText(release.Manifest);
                // One payload gets an absolute and a relative mirror, a title given per language,
                // a required flag given as a string, and no format field.
                release.Resign(json => json
                    .Replace("\"schema\":1", "\"schema\":1,\"baseUrls\":[\"http://127.0.0.1:1/a/\",\"mirror/\"]")
                    .Replace("\"title\":\"Browser\"", "\"title\":{\"ru\":\"x\",\"en\":\"Browser engine\"}")
                    .Replace("\"required\":true", "\"required\":\"true\"")
                    .Replace(",\"format\":\"zip\"", ""));
                Manifest manifest = Manifest.FromFile(release.Manifest);
                // The lookup ignores case, and of the per-language title the test expects the en
                // entry.
                Assert.Equal("Browser engine", manifest.Find("BROWSER").Title);
                // Replace changed every required flag, core's included, and the string "true" is
                // not read as true.
                Assert.False(manifest.Find("core").Required);
                // With the format field removed, the component is read as not LZMA.
                Assert.False(manifest.Find("core").Lzma);
                // The absolute base gets the file name appended, while "mirror/" resolves against
                // the manifest's own file URI, beside latest.json; the order follows baseUrls.
                Assert.Equal(new[] { "http://127.0.0.1:1/a/core.zip", new Uri(new Uri(release.Manifest), "mirror/core.zip").ToString() },
                    manifest.UrlsFor(manifest.Find("core")).ConvertAll(u => u.ToString()));

                // Each pair breaks one rule: a pack name leaving its folder, a version with a
                // slash, an unknown schema, an unknown format, an id starting with a dot.
                foreach (var change in new[] { new[] { "\"packFile\":\"Lite.pack\"", "\"packFile\":\"../Lite.pack\"" },
                    new[] { "\"version\":\"1.0.0\"", "\"version\":\"1/0\"" }, new[] { "\"schema\":1", "\"schema\":3" },
                    new[] { "\"format\":\"zip\"", "\"format\":\"rar\"" }, new[] { "\"id\":\"core\"", "\"id\":\".core\"" } })
                {
                    File.WriteAllText(release.Manifest, original);
                    // Signed again, so the refusal comes from parsing as InvalidDataException and
                    // not from the signature check.
                    release.Resign(json => json.Replace(change[0], change[1]));
                    Assert.Throws<InvalidDataException>(() => Manifest.FromFile(release.Manifest));
                }
            }
        }

        [Fact]
        public void ResolveAlwaysKeepsRequiredComponentsAndFollowsDefaultAllAndIds()
        {
            using (Release release = new Release())
            {
                Session session = release.Load();
                // null gives the defaults, a named id is matched without case and added to the
                // required core, and ';' combines terms; results follow manifest order, not the
                // order written.
                Assert.Equal(new[] { "core", "browser" }, session.Resolve(null).ConvertAll(c => c.Id));
                Assert.Equal(new[] { "core", "extras" }, session.Resolve("EXTRAS").ConvertAll(c => c.Id));
                Assert.Equal(new[] { "core", "browser", "extras" }, session.Resolve("extras;default").ConvertAll(c => c.Id));
                Assert.Equal(new[] { "core", "browser", "extras" }, session.Resolve("all").ConvertAll(c => c.Id));
            }
        }

        // A finished pack is used again; an installer in the cache that no longer matches the
        // manifest is fetched again.
        [Fact]
        public void PreparedInstallerIsReusedUntilItNoLongerMatches()
        {
            using (Release release = new Release())
            {
                Session session = release.Load();
                var selection = session.Resolve(null);
                string exe = session.PrepareInstaller(selection);
                string pack = Path.Combine(session.CacheDir, "Lite.pack");
                // An old timestamp marks the pack; a rebuild on the next call would replace it.
                File.SetLastWriteTimeUtc(pack, new DateTime(2020, 1, 1));
                session.PrepareInstaller(selection);
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(pack));

                // The cached installer no longer matches the manifest, so the next call fetches it
                // again and also writes the pack anew.
                File.AppendAllText(exe, "altered");
                session.PrepareInstaller(selection);
                Assert.Equal(File.ReadAllBytes(Path.Combine(release.Folder, "LiteSetup.exe")), File.ReadAllBytes(exe));
                Assert.NotEqual(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(pack));
            }
        }

        // Another version's cache goes, and so does another setup's cache untouched for more than
        // 30 days; another setup's recent cache and a folder without the marker stay.
        [Fact]
        public void SessionLoadMakesItsCacheAndRemovesOtherVersions()
        {
            using (Release release = new Release())
            {
                // Only folders holding websetup.cache count as caches: an older Lite version and a
                // Pro one dated 40 days back must go, while a recent Pro one and the unmarked Lite
                // one stay.
                string old = Folder(release.Cache, "Lite-en-0.9.0", true);
                string other = Folder(release.Cache, "Pro-en-1.0.0", true);
                string stale = Folder(release.Cache, "Pro-en-0.9.0", true);
                foreach (string file in Directory.GetFiles(stale))
                    File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-40));
                string unmarked = Folder(release.Cache, "Lite-en-0.8.0", false);
                Session session = release.Load();
                Assert.Equal(release.CacheDir, session.CacheDir);
                // Load creates its own version folder and writes the marker and manifest.json into
                // it.
                Assert.True(File.Exists(Path.Combine(session.CacheDir, "websetup.cache")));
                Assert.True(File.Exists(Path.Combine(session.CacheDir, "manifest.json")));
                Assert.False(Directory.Exists(old));
                Assert.False(Directory.Exists(stale));
                Assert.True(Directory.Exists(other));
                Assert.True(Directory.Exists(unmarked));
            }
        }

        /// <summary>
        /// Makes a cache-like folder with one file, plus the websetup.cache marker when marked is
        /// true.
        /// </summary>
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
