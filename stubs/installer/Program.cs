// Stand-in for the product installer, which can't be had here: it installs the pack that the web
// setup built beside it and registers the installation the way the real installer does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CyneRex.WebSetup.Stubs
{
    internal static class Program
    {
        // The code the real installer gives when the user cancels it.
        private const int UserExit = 1602;

        private static int Main()
        {
            try
            {
                // The web setup starts the installer in its cache folder, next to the manifest
                // and the pack.
                Dictionary<string, object> manifest = (Dictionary<string, object>)new JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText("manifest.json"));
                string name = (string)manifest["installedDisplayName"];
                string pack = Path.GetFullPath((string)manifest["packFile"]);
                Console.WriteLine("stub installer: {0} from {1}", name, pack);

                if (Environment.GetEnvironmentVariable("STUB_INSTALLER_DECLINE") == "1")
                {
                    Console.WriteLine("stub installer: declined, nothing installed");
                    return UserExit;
                }
                string dir = Environment.GetEnvironmentVariable("STUB_INSTALL_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    Console.Error.WriteLine("stub installer: STUB_INSTALL_DIR is not set");
                    return 1;
                }
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);

                int files = 0;
                using (ZipArchive zip = ZipFile.OpenRead(pack))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string target = Path.Combine(dir, entry.FullName);
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        files++;
                    }
                }
                Console.WriteLine("stub installer: {0} files into {1}", files, dir);

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
                {
                    key.SetValue("DisplayName", name);
                    key.SetValue("InstallLocation", dir);
                }
                Console.WriteLine("stub installer: registered {0}", name);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("stub installer: " + e.Message);
                return 1;
            }
        }
    }
}
