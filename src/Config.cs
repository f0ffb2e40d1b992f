/*
 * Fixed settings for the installer: the edition and locale that name the log file, parallelism
 * counts, the retry budget per mirror, the manifest and publisher lists, and a User-Agent built
 * from the assembly version.
 */
using System;

namespace CyneRex.WebSetup
{
    internal static class Config
    {
        public const string Edition = "Lite";
        public const string Locale = "en";
        public const bool RequireSignedInstaller = false;
        public const int ParallelDownloads = 3;
        public const int ParallelDecoders = 4;
        public const int MaxAttempts = 8;
        public static readonly string[] ManifestUrls = new[]
        {
            "https://static.updates.example/release/websetup/lite/en/latest.json",
        };
        public static readonly string[] TrustedPublishers = new[]
        {
            "Example Publisher LLC",
        };
        public static readonly bool TestOptions = false;

        public static readonly string UserAgent =
            "CyneRex-WebSetup/" + typeof(Config).Assembly.GetName().Version.ToString(2);
    }
}
