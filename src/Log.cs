/*
 * Best-effort logging. Init names the file after edition and locale and deletes it once it passes
 * 4 MiB; any failure leaves FilePath null, and Write then does nothing. Write timestamps each line
 * and appends it under a lock, swallowing errors.
 */
using System;
using System.IO;
using System.Text;

namespace CyneRex.WebSetup
{
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static string FilePath { get; private set; }

        public static void Init(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                FilePath = Path.Combine(directory, "websetup-" +
                    Config.Edition.ToLowerInvariant() + "-" + Config.Locale.ToLowerInvariant() + ".log");
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > (4 << 20))
                    File.Delete(FilePath);
            }
            catch
            {
                FilePath = null;
            }
        }

        public static void Write(string format, params object[] args)
        {
            if (FilePath == null) return;
            // Without args the format is written verbatim, so braces in a plain message do not
            // throw.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") +
                (args.Length == 0 ? format : string.Format(format, args)) + "\r\n";
            lock (Sync)
            {
                try { File.AppendAllText(FilePath, line, Encoding.UTF8); } catch { }
            }
        }
    }
}
