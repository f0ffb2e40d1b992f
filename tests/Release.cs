/*
 * Release publishes a copy of the sample release under a unique display name into fresh temp
 * folders. It then offers the paths, options and sessions built on that copy, along with helpers
 * to re-sign the manifest and to register or probe an installation. Dispose drops the registry
 * records it may have left. Window drives a SetupForm without a modal loop, pumping messages while
 * it polls, reading the visible text and clicking buttons by caption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CyneRex.WebSetup.Stubs;
using Microsoft.Win32;

namespace CyneRex.WebSetup.Tests
{
    /// <summary>
    /// The sample release published for one test under a display name of its own, with a cache
    /// and an install folder for the installer stand-in; Dispose removes the Uninstall record
    /// that an install of it writes.
    /// </summary>
    internal sealed class Release : IDisposable
    {
        /// <summary>
        /// Four levels up from the test binaries' folder, to the stubs folder that holds the sample
        /// release.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public static readonly string Sample = Path.Combine(Stubs, "release", "sample");
        /// <summary>
        /// Ends in a backslash so that a display name can be appended to form the record's key.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Each instance gets its own folders and a GUID in its display name, so the caches and
        /// registry records of different tests never meet.
        /// </summary>
        public readonly string Folder = Temp.Folder();
        public readonly string Cache = Temp.Folder();
        public readonly string Installed = Path.Combine(Temp.Folder(), "installed");
        public readonly string DisplayName = "CyneRex Lite test " + Guid.NewGuid().ToString("N");

        public Release(string format = "zip", Action<Dictionary<string, object>> edit = null)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and arrays
            // as object[], hence the casts.
            Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Path.Combine(Sample, "release.json")));
            d["installedDisplayName"] = DisplayName;
            // Sample source paths are relative to the sample, and they become absolute because the
            // description is written to another folder.
            foreach (Dictionary<string, object> c in (object[])d["components"])
                c["source"] = Path.Combine(Sample, (string)c["source"]);
            // The edit runs last, on the rewritten dictionary, and may replace the components
            // wholesale.
            if (edit != null) edit(d);
            string description = Path.Combine(Temp.Folder(), "release.json");
            File.WriteAllText(description, js.Serialize(d));
            // What the publisher reports of its work would only crowd the test output.
            TextWriter output = Console.Out;
            Console.SetOut(TextWriter.Null);
            // finally restores the console even when publishing throws.
            try { Publisher.Publish(description, Folder, format); }
            finally { Console.SetOut(output); }
            // These are process-wide variables; the decline flag is cleared so a value set by an
            // earlier test does not carry over.
            Environment.SetEnvironmentVariable("STUB_INSTALL_DIR", Installed);
            Environment.SetEnvironmentVariable("STUB_INSTALLER_DECLINE", null);
        }

        public string Manifest { get { return Path.Combine(Folder, "latest.json"); } }

        // The cache folder of this release's version.
        public string CacheDir { get { return Path.Combine(Cache, "Lite-en-1.0.0"); } }

        public Options Options(params string[] more)
        {
            return WebSetup.Options.Parse(new[] { "--manifest", Manifest, "--cache", Cache }.Concat(more).ToArray());
        }

        /// <summary>
        /// Returns a session that has already loaded the manifest and set up its cache folder.
        /// </summary>
        public Session Load(params string[] more)
        {
            Session session = new Session(Options(more));
            session.Load();
            return session;
        }

        // Registers folder as this release's installation, as the installer does.
        public void Register(string folder, RegistryKey hive = null)
        {
            // Writes to HKLM unless another hive is given; CreateSubKey opens an existing record
            // or creates one.
            using (RegistryKey record = (hive ?? Registry.LocalMachine).CreateSubKey(UninstallKey + DisplayName))
            {
                record.SetValue("DisplayName", DisplayName);
                record.SetValue("InstallLocation", folder);
            }
        }

        // Creates the probe files of the named components in folder.
        public void Probes(string folder, params string[] ids)
        {
            // Ids missing from the manifest are ignored, and a probe inside a subfolder gets its
            // folders created.
            foreach (Component c in Published().Components.Where(c => ids.Contains(c.Id)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, c.Probe)));
                File.WriteAllText(Path.Combine(folder, c.Probe), "");
            }
        }

        public Manifest Published() { return WebSetup.Manifest.FromFile(Manifest); }

        // Rewrites the manifest's payload and signs it again with the stand-in publisher key.
        public void Resign(Func<string, string> edit)
        {
            // Every other envelope field, keyId included, is kept, and the new signature covers
            // the UTF-8 bytes of the edited payload.
            Dictionary<string, object> envelope = Envelope();
            byte[] payload = Encoding.UTF8.GetBytes(edit(Payload(envelope)));
            envelope["payload"] = Convert.ToBase64String(payload);
            envelope["signature"] = Convert.ToBase64String(Publisher.Sign(payload));
            File.WriteAllText(Manifest, new JavaScriptSerializer().Serialize(envelope));
        }

        public Dictionary<string, object> Envelope()
        {
            // Returns a fresh dictionary on each call, and changes reach the file only when
            // written back.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Manifest));
        }

        public static string Payload(Dictionary<string, object> envelope)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"]));
        }

        // Every file of the named sample components, by its path in an installation.
        public static IEnumerable<KeyValuePair<string, string>> Files(params string[] ids)
        {
            foreach (string id in ids)
            {
                string root = Path.Combine(Sample, id);
                // Keys drop the component folder and the separator after it, so root\a\b.txt gives
                // a\b.txt; enumeration is lazy.
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    yield return new KeyValuePair<string, string>(file.Substring(root.Length + 1), file);
            }
        }

        public void Dispose()
        {
            // Both hives are cleared, since Register may have used either, and false keeps a
            // missing record from throwing; the temp folders stay.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + DisplayName, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + DisplayName, false);
        }
    }

    // Drives the setup window as a visitor would.
    internal static class Window
    {
        public static SetupForm Show(Options options)
        {
            SetupForm form = new SetupForm(options);
            // Show rather than ShowDialog, so the test keeps running and pumps messages itself
            // through Until.
            form.Show();
            return form;
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // done is checked before the deadline, so a condition met on the last poll still
            // passes; DoEvents lets the form handle queued messages between polls.
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("the window did not get there in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Waits until the window shows text and returns all that it shows.
        public static string Shows(SetupForm form, string text, int seconds = 60)
        {
            Until(() => Text(form).Contains(text), seconds);
            return Text(form);
        }

        public static string Text(Control control)
        {
            // Recurses into visible children only, so a hidden container hides the text of all its
            // descendants.
            return control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Where(c => c.Visible).Select(Text));
        }

        public static void Click(Control control, string text)
        {
            // Single throws unless exactly one visible button in the whole tree has that caption.
            All(control).OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick();
        }

        private static IEnumerable<Control> All(Control control)
        {
            // Depth first and pre-order, with hidden controls included.
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }
    }
}
