/*
 * Parses the command line and lets only one copy per edition and locale run, signalled by a named
 * mutex and a registered window message. A bad option prints the message and usage and returns 2.
 * A second copy posts the activation message to all top-level windows and returns 0. The first
 * copy either renders the form to a PNG or runs it, and returns the form's code. Restart releases
 * the mutex before starting a new copy with the original arguments, quoted again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CyneRex.WebSetup
{
    /// <summary>The command line; Args keeps it whole for a restart.</summary>
    internal sealed class Options
    {
        public const string Usage = "usage: WebSetup.exe [--manifest LOCATION]... [--cache DIR] [--target DIR] "
            + "[--components LIST] [--no-launch] [--render-ui FILE.png [--page NAME]]";

        /// <summary>
        /// Kept unparsed so Restart can hand the same command line to the new process.
        /// </summary>
        public string[] Args;
        /// <summary>
        /// Filled by each --manifest in order; Config.ManifestUrls is used only when none was
        /// given.
        /// </summary>
        public List<string> Manifests = new List<string>();
        /// <summary>
        /// The log is started here too, so --cache also moves the log.
        /// </summary>
        public string CacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyneRex", "WebSetup");
        public string Target;
        public string Components;
        public bool NoLaunch;
        public string RenderUi;
        public string Page;

        /// <summary>
        /// Every option that takes a value consumes the next argument. A repeated single-value
        /// option keeps its last value. An unknown option or a missing value throws
        /// ArgumentException, which Main turns into exit code 2.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options { Args = args };
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--manifest": o.Manifests.Add(Value(args, ref i)); break;
                    case "--cache": o.CacheRoot = Value(args, ref i); break;
                    case "--target": o.Target = Value(args, ref i); break;
                    case "--components": o.Components = Value(args, ref i); break;
                    case "--no-launch": o.NoLaunch = true; break;
                    case "--render-ui": o.RenderUi = Value(args, ref i); break;
                    case "--page": o.Page = Value(args, ref i); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            if (o.Manifests.Count == 0) o.Manifests.AddRange(Config.ManifestUrls);
            return o;
        }

        /// <summary>
        /// Moves i onto the value, so the loop resumes after it; "--target" as the last argument
        /// throws.
        /// </summary>
        private static string Value(string[] args, ref int i)
        {
            if (i + 1 >= args.Length) throw new ArgumentException(args[i] + " needs a value");
            return args[++i];
        }
    }

    internal static class Program
    {
        // One copy runs per edition and locale.
        private static readonly string Name = "CyneRex.WebSetup." + Config.Edition + "." + Config.Locale;
        /// <summary>
        /// A static field keeps the mutex alive and owned until Restart releases it or the process
        /// ends.
        /// </summary>
        private static Mutex mutex;

        /// <summary>Tells the first copy to come forward; zero when it could not be registered.</summary>
        public static int ActivateMessage;

        [STAThread]
        private static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Options.Usage);
                return 2;
            }
            Log.Init(options.CacheRoot);
            Log.Write("web setup {0}: {1}", typeof(Program).Assembly.GetName().Version, string.Join(" ", args));
            LzPack.Threads = Config.ParallelDecoders;
            // Both copies register the same name, and RegisterWindowMessage gives the same number
            // for it, so the message they exchange matches.
            ActivateMessage = Native.RegisterWindowMessage(Name);

            bool first;
            // The first copy to create the mutex owns it at once; any later copy learns it was not
            // first.
            mutex = new Mutex(true, Name, out first);
            if (!first)
            {
                Log.Write("another copy is running");
                Native.PostMessage(Native.Broadcast, ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (SetupForm form = new SetupForm(options))
            {
                // The render path returns without entering the message loop.
                if (options.RenderUi != null) return form.Render(options.RenderUi, options.Page);
                Application.Run(form);
                return form.ExitCode;
            }
        }

        public static Icon AppIcon()
        {
            return Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location);
        }

        public static Image Logo()
        {
            return AppIcon().ToBitmap();
        }

        // Explorer opens the target as the signed-in user, even from an elevated setup.
        public static void OpenUnelevated(string target)
        {
            Log.Write("opening {0}", target);
            // Quoting keeps a path with spaces as one argument.
            Process.Start("explorer.exe", "\"" + target + "\"");
        }

        // The new copy must not find this one still holding the single-copy mutex.
        public static void Restart(Options options)
        {
            // ReleaseMutex throws unless called on the thread that owns the mutex, so Restart must
            // run on the thread that ran Main.
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Close();
                mutex = null;
            }
            Process.Start(typeof(Program).Assembly.Location, string.Join(" ", options.Args.Select(Quote)));
        }

        // Quotes an argument the way the Windows command line splits it back.
        private static string Quote(string arg)
        {
            // Backslashes before a quote are doubled and the quote escaped: a\"b becomes a\\\"b,
            // which Windows reads back as a\"b. Trailing backslashes are doubled because a closing
            // quote follows: C:\dir\ becomes "C:\dir\\".
            arg = Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\"");
            return "\"" + Regex.Replace(arg, "(\\\\+)$", "$1$1") + "\"";
        }
    }
}
