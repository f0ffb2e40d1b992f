using System;
using System.IO;
using Microsoft.Win32;

namespace CyneRex.WebSetup
{
    /// <summary>An installation of the product, found by its Uninstall record or named with --target.</summary>
    internal sealed class Installation
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public string Location;
        /// <summary>
        /// Whether components may be added into it. A per-user record is not trusted, since an
        /// elevated setup must not write into a folder that any user can point it at.
        /// </summary>
        public bool Trusted;

        public static Installation Find(string displayName)
        {
            return Find(RegistryHive.LocalMachine, RegistryView.Registry64, displayName)
                ?? Find(RegistryHive.LocalMachine, RegistryView.Registry32, displayName)
                ?? Find(RegistryHive.CurrentUser, RegistryView.Default, displayName);
        }

        private static Installation Find(RegistryHive hive, RegistryView view, string displayName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey list = root.OpenSubKey(UninstallKey))
            {
                if (list == null) return null;
                foreach (string name in list.GetSubKeyNames())
                    using (RegistryKey record = list.OpenSubKey(name))
                    {
                        if (record == null || !string.Equals(record.GetValue("DisplayName") as string, displayName, StringComparison.Ordinal))
                            continue;
                        // A record whose folder is gone is a leftover of an uninstall, not an installation.
                        string location = record.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(location) && Directory.Exists(location))
                            return new Installation { Location = location, Trusted = hive == RegistryHive.LocalMachine };
                    }
            }
            return null;
        }

        public static Installation FromTarget(string folder)
        {
            return Directory.Exists(folder) ? new Installation { Location = Path.GetFullPath(folder), Trusted = true } : null;
        }

        // A component counts as installed once its probe file is there and no unpacking of it was
        // left unfinished.
        public bool Has(Component component)
        {
            return !string.IsNullOrEmpty(component.Probe) && File.Exists(Path.Combine(Location, component.Probe))
                && !File.Exists(PackBuilder.IncompleteMarker(Location, component.Id));
        }
    }
}
