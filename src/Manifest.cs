/*
 * Loads the installer manifest: bytes from a file or HTTP location go through
 * ManifestSignature.Open, the result is parsed as JSON, and names, tokens and file entries are
 * validated before a Manifest is returned. Load retries all locations over three rounds and
 * returns the first that succeeds. Base URLs are resolved against the manifest's own location, and
 * UrlsFor turns a file's url into one candidate per base.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CyneRex.WebSetup
{
    internal class RemoteFile
    {
        public string File;   // name on disk
        public string Url;    // resolved against a base url
        public long Size;     // bytes of the published body
        public string Sha256; // of the published body
    }

    internal sealed class Component : RemoteFile
    {
        public string Id;
        public string Title;
        public string Description;
        public bool Required;
        public bool Default;
        public string Probe;        // anchor file, relative to the install directory
        public long UnpackedSize;   // unpacked footprint, for the size counters
        public long PackBytes;
        public bool Lzma;           // inner LZMA container (ZPC), vs plain ZIP
    }

    internal sealed class Manifest
    {
        public string Product;
        public string Edition;
        public string Locale;
        public string Version;
        public string PackFile;
        public string InstalledDisplayName;
        public string OfflineUrl;
        public RemoteFile Installer;
        public List<Component> Components = new List<Component>();
        public List<Uri> BaseUrls = new List<Uri>();
        public string Json;         // verified body

        public static Manifest Load(IList<string> locations)
        {
            Exception last = null;
            // Each round tries every location in order. After each failed round the wait grows to
            // 1, 2 and then 3 seconds, so a call where everything fails waits 6 seconds before
            // throwing.
            for (int round = 0; round < 3; round++)
            {
                foreach (string location in locations)
                    try
                    {
                        Uri source = ToUri(location);
                        byte[] raw = source.IsFile ? File.ReadAllBytes(source.LocalPath) : Fetch(source);
                        Manifest m = Parse(Encoding.UTF8.GetString(ManifestSignature.Open(raw)),
                                           source);
                        Log.Write("manifest {0}: {1} {2} {3}, {4} components", source, m.Product,
                                  m.Locale, m.Version, m.Components.Count);
                        return m;
                    }
                    catch (Exception e)
                    {
                        last = e;
                        Log.Write("manifest {0} failed: {1}", location, e.Message);
                    }
                System.Threading.Thread.Sleep(1000 * (round + 1));
            }
            // A signature failure from the last attempt is rethrown as is rather than hidden
            // behind a network error; any other failure, or an empty location list, ends in
            // WebException with the last error, possibly null, as the inner exception.
            if (last is SignatureException) throw last;
            throw new WebException("manifest is unavailable", last);
        }

        public static Manifest FromFile(string path)
        {
            byte[] raw = ManifestSignature.Open(File.ReadAllBytes(path));
            return Parse(Encoding.UTF8.GetString(raw), new Uri(Path.GetFullPath(path)));
        }

        private static Uri ToUri(string location)
        {
            Uri u;
            // Absolute URIs are used as given; anything else is taken as a path relative to the
            // current directory.
            if (Uri.TryCreate(location, UriKind.Absolute, out u)) return u;
            return new Uri(Path.GetFullPath(location));
        }

        private static byte[] Fetch(Uri uri)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(uri);
            r.UserAgent = Config.UserAgent;
            r.Timeout = 20000;
            r.ReadWriteTimeout = 20000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Bypasses caches, so a republished manifest is fetched fresh.
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = r.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                // Decompression happens on read, so Open receives the decoded body.
                resp.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static Manifest Parse(string json, Uri source)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            // The cast fails unless the top-level JSON value is an object.
            Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(json);
            // A missing schema reads as 0 and is rejected.
            long schema = Num(d, "schema");
            if (schema != 1 && schema != 2)
                throw new InvalidDataException("unsupported manifest schema");
            Manifest m = new Manifest();
            m.Json = json;
            m.Product = Str(d, "product");
            m.Edition = Token(Str(d, "edition"));
            m.Locale = Token(Str(d, "locale"));
            m.Version = Token(Str(d, "version"));
            // A missing packFile reaches SafeName as null and throws, so the key is required; the
            // same holds for edition, locale and version through Token.
            m.PackFile = SafeName(Str(d, "packFile"));
            m.InstalledDisplayName = Str(d, "installedDisplayName");
            m.OfflineUrl = Str(d, "offlineUrl");
            object bases;
            if (d.TryGetValue("baseUrls", out bases) && bases is System.Collections.IEnumerable)
                foreach (object b in (System.Collections.IEnumerable)bases)
                    m.BaseUrls.Add(new Uri(source, (string)b));
            // Without baseUrls, files are looked up next to the manifest itself.
            if (m.BaseUrls.Count == 0) m.BaseUrls.Add(source);

            // The installer entry is required; a missing key throws KeyNotFoundException.
            Dictionary<string, object> installer = (Dictionary<string, object>)d["installer"];
            m.Installer = new RemoteFile();
            FillFile(m.Installer, installer);
            m.Installer.File = SafeName(m.Installer.File);

            foreach (Dictionary<string, object> c in (System.Collections.IEnumerable)d["components"])
            {
                Component comp = new Component();
                comp.Id = SafeName(Str(c, "id"));
                comp.Title = Localized(c, "title", m.Locale);
                comp.Description = Localized(c, "description", m.Locale);
                comp.Required = Flag(c, "required");
                comp.Default = Flag(c, "default");
                comp.Probe = Str(c, "probe");
                comp.UnpackedSize = Num(c, "unpackedSize");
                comp.PackBytes = Num(c, "packBytes");
                string fmt = Str(c, "format") ?? "zip";
                if (fmt != "zip" && fmt != "lzma") throw new InvalidDataException("unsupported component format " + fmt);
                comp.Lzma = fmt == "lzma";
                FillFile(comp, c);
                // The local name comes from the validated id and the format, replacing any file
                // name set by FillFile. Example: id core with format lzma gives core.zpc.
                comp.File = comp.Id + (comp.Lzma ? ".zpc" : ".zip");
                m.Components.Add(comp);
            }
            return m;
        }

        public List<Uri> UrlsFor(RemoteFile f)
        {
            List<Uri> list = new List<Uri>();
            // One candidate per base, in manifest order; an absolute url yields the same Uri for
            // every base.
            foreach (Uri b in BaseUrls) list.Add(new Uri(b, f.Url));
            return list;
        }

        public Component Find(string id)
        {
            foreach (Component c in Components)
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        private static void FillFile(RemoteFile f, Dictionary<string, object> d)
        {
            f.File = Str(d, "file");
            f.Url = Str(d, "url");
            f.Size = Num(d, "size");
            f.Sha256 = Str(d, "sha256");
            // File is not checked here; callers validate it or replace it.
            if (string.IsNullOrEmpty(f.Url) || f.Size <= 0 || string.IsNullOrEmpty(f.Sha256))
                throw new InvalidDataException("incomplete file entry in manifest");
        }

        private static string SafeName(string name)
        {
            // Rejects empty names, anything with a directory part, invalid characters, and leading
            // dots such as . or ..
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
                throw new InvalidDataException("bad file name in manifest: " + name);
            return name;
        }

        private static string Token(string v)
        {
            // Example: 1.2.0-rc passes; ../x fails both the leading-dot rule and the character
            // rule.
            if (string.IsNullOrEmpty(v) || v.Length > 32 || v.StartsWith(".") ||
                !Regex.IsMatch(v, "^[A-Za-z0-9._-]+$"))
                throw new InvalidDataException("bad edition, locale or version in manifest: " + v);
            return v;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return null;
            // Non-string values become invariant-culture text, so numbers never pick up a local
            // decimal separator.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static long Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            // Convert.ToInt64 throws for non-numeric text and rounds fractional numbers.
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        private static bool Flag(Dictionary<string, object> d, string key)
        {
            object v;
            // Only a JSON true counts; the string "true" or the number 1 reads as false.
            return d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        // A single string is usable in any locale; a {en, ru} object follows the
        // manifest's locale with English as the fallback.
        private static string Localized(Dictionary<string, object> d, string key, string locale)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            Dictionary<string, object> map = v as Dictionary<string, object>;
            if (map == null) return Convert.ToString(v);
            // Only an exact ru, in any case, selects Russian. Example: ru-RU selects en.
            string want = string.Equals(locale, "ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
            object t;
            if (map.TryGetValue(want, out t) || map.TryGetValue("en", out t))
                return Convert.ToString(t);
            // With neither key present, the first value in the map is used.
            foreach (object any in map.Values) return Convert.ToString(any);
            return "";
        }
    }
}
