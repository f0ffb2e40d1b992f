/*
 * Runs a fixed-size setup window that loads a product manifest, works out which components are
 * missing, and then either adds them to an existing installation or downloads and launches a
 * separate installer. All slow work happens on one background thread started by Run, which reaches
 * the window only through BeginInvoke. Meanwhile a 250 ms timer polls the shared session's Phase,
 * downloader jobs and build counters to redraw the rows, the bar and the totals. Each screen
 * clears the body panel and builds its labels again, and SetButtons rebinds the two footer buttons
 * to whatever that screen needs. Render drives the same screens offscreen with staged values and
 * saves them as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CyneRex.WebSetup
{
    internal sealed class SetupForm : Form
    {
        // The window is a fixed size that holds every screen, so the swap is instant and the
        // content sits in the same place.
        private const int WindowHeight = 600;

        private readonly Panel body = new Panel();
        private readonly Panel footer = new Panel();
        private readonly Label title = new Label();
        private readonly Label subtitle = new Label();
        /// <summary>
        /// Created again by ShowProgress each time the progress screen is built and null before
        /// that, which is why InstallerPhase checks hint before touching it.
        /// </summary>
        private Label why;
        private Label totalLine;
        private Label phaseLabel;
        private Label hint;
        private readonly Button primary = new Button();
        private readonly Button secondary = new Button();
        private readonly LinkLabel footerLink = new LinkLabel();
        /// <summary>
        /// Null until ShowProgress runs; UpdateProgress returns at once while it is null or
        /// disposed, so a timer tick that comes early does nothing.
        /// </summary>
        private Bar bar;
        /// <summary>
        /// Fires on the UI thread four times a second; ShowProgress starts it and ShowResult stops
        /// it, so polling only happens while the progress screen is up.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Pairs of (seconds on clock, total bytes downloaded), one per tick; UpdateProgress keeps
        /// roughly the last six seconds of them to compute speed and time left.
        /// </summary>
        private readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Session session;
        /// <summary>
        /// Ratio of the screen DPI to 96, for example 1.5 at 144 DPI; every layout number passes
        /// through D, P or R so the fixed design scales as a whole.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Bound by SetButtons and read by the Click handlers at click time, so the same two
        /// buttons serve every screen without resubscribing; a null action makes the click do
        /// nothing.
        /// </summary>
        private Action primaryAction, secondaryAction;
        private Thread worker;
        /// <summary>
        /// True from Run until a result is shown or the window closes; OnFormClosing only hides,
        /// asks or cancels while it is set.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set by HandOver once the installer's window is known; ShowAgain brings that window
        /// forward instead of this form, and it is cleared when the installer ends without
        /// finishing.
        /// </summary>
        private IntPtr installerWindow;
        private TaskbarProgress taskbar;
        /// <summary>
        /// Stays 1 unless ShowResult reports success or the launched installer's components are
        /// found in place afterwards.
        /// </summary>
        public int ExitCode = 1;

        // The installer is the page a visitor reads, so it keeps the CyneRex palette:
        // card-work on white, #00A5FD for progress, the CyneRex blue for the action.
        private static readonly Color Accent = Color.FromArgb(0x00, 0xA5, 0xFD);
        private static readonly Color ButtonBlue = Color.FromArgb(0, 127, 200);
        private static readonly Color ButtonBlueHover = Color.FromArgb(0, 109, 173);
        private static readonly Color Success = Color.FromArgb(0x00, 0xA8, 0x3C);
        private static readonly Color Warning = Color.FromArgb(0xE5, 0x8A, 0x00);
        private static readonly Color Danger = Color.FromArgb(198, 40, 40);
        private static readonly Color Ink = Color.FromArgb(0x1F, 0x23, 0x28);
        private static readonly Color Muted = Color.FromArgb(106, 115, 125);
        private static readonly Color Line = Color.FromArgb(227, 230, 234);
        private static readonly Color FooterBack = Color.FromArgb(246, 247, 249);

        public SetupForm(Options options)
        {
            session = new Session(options);
            // DPI is read once here and the layout is never recomputed; AutoScaleMode is None
            // below so WinForms does not scale a second time on top of D.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9f);
            // The locale is chosen before any S text is read, since ShowLoading at the end of the
            // constructor already uses S.Loading.
            S.UseLocale(Config.Locale);
            Text = "ZennoPoster Lite";
            Icon = Program.AppIcon();
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(D(560), D(WindowHeight));

            var logo = new PictureBox { Image = Program.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = R(24, 20, 44, 44) };
            title.Text = Text;
            title.Font = new Font("Segoe UI Semibold", 14f);
            title.ForeColor = Ink;
            title.AutoSize = true;
            title.Location = P(80, 16);
            subtitle.ForeColor = Muted;
            subtitle.AutoSize = true;
            subtitle.Location = P(82, 46);

            var divider = new Panel { BackColor = Line, Bounds = R(0, 84, 560, 1) };
            body.Bounds = R(0, 85, 560, 455);
            footer.Bounds = R(0, 540, 560, 60);
            footer.BackColor = FooterBack;
            // Draws a one-pixel top border in the Line colour so the grey footer is set off from
            // the white body.
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Line)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            // Windows 10/11: primary on the right, secondary to its left.
            StyleButton(primary, true);
            StyleButton(secondary, false);
            primary.Bounds = R(408, 14, 128, 32);
            secondary.Bounds = R(274, 14, 124, 32);
            // The delegates read primaryAction and secondaryAction when clicked, not when
            // attached, so later SetButtons calls take effect at once.
            primary.Click += delegate { if (primaryAction != null) primaryAction(); };
            secondary.Click += delegate { if (secondaryAction != null) secondaryAction(); };

            footerLink.AutoSize = true;
            footerLink.Location = P(24, 22);
            footerLink.LinkColor = ButtonBlue;
            footerLink.ActiveLinkColor = ButtonBlueHover;
            footerLink.Visible = false;
            footerLink.LinkClicked += delegate
            {
                // Unelevated, otherwise Chrome refuses to run under the administrator token.
                if (session.Manifest != null && !string.IsNullOrEmpty(session.Manifest.OfflineUrl))
                    Program.OpenUnelevated(session.Manifest.OfflineUrl);
            };
            footer.Controls.AddRange(new Control[] { primary, secondary, footerLink });

            Controls.AddRange(new Control[] { logo, title, subtitle, divider, body, footer });
            timer.Tick += delegate { UpdateProgress(); };
            // Called last, after every control is in place, so the first frame the window shows is
            // already the loading screen.
            ShowLoading();
        }

        /// <summary>
        /// Rounds to the nearest pixel, e.g. D(560) at scale 1.25 is 700; Math.Round rounds halves
        /// to even by default, so D(7) at scale 1.5 gives 10, not 11.
        /// </summary>
        private int D(int v) { return (int)Math.Round(v * scale); }
        private Point P(int x, int y) { return new Point(D(x), D(y)); }
        private Rectangle R(int x, int y, int w, int h) { return new Rectangle(D(x), D(y), D(w), D(h)); }

        // ------------------------------------------------------------ screens

        // Nothing else is ever on screen, so the window never reappears half way open: the first
        // page is this one, and it lives there until the options are in.
        private void ShowLoading()
        {
            subtitle.Text = S.Loading;
            body.Controls.Clear();
            // Only Cancel is offered; with no primary text SetButtons moves the lone secondary
            // into the primary's place on the right.
            SetButtons(null, null, S.Cancel, Close);
            primary.Visible = false;
            body.Controls.Add(MakeLabel(S.Loading, 24, 24, 512, 24, Muted));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The taskbar indicator is only made for a real run; while it is null, Progress does
            // nothing, so Render never touches the taskbar.
            if (session.Options.RenderUi == null)
            {
                taskbar = new TaskbarProgress(Handle);
                Progress(1, 0);
            }
            // The manifest is loaded on the worker thread so the window stays responsive; Begin
            // then runs back on the UI thread. Render loads it itself.
            if (session.Manifest == null && session.Options.RenderUi == null) Run(LoadManifest, null);
        }

        private void LoadManifest()
        {
            // If Load throws, Run's handler reports it with a retry button, because the manifest
            // is still null at that point.
            session.Load();
            // Begin builds controls, so it is queued onto the UI thread instead of being called
            // from the worker.
            BeginInvoke(new Action(Begin));
        }

        private void Begin()
        {
            var manifest = session.Manifest;
            title.Text = manifest.Product;
            Text = manifest.Product;
            subtitle.Text = S.Subtitle(manifest.Version);

            // A null result from Missing and an empty one lead to different paths: empty means
            // already complete, null leads to a full install of the whole selection.
            var selection = session.Resolve(session.Options.Components);
            var missing = session.Missing(selection);

            // The same build and everything it needs is already here: say so and stop. The
            // visitor did not ask for a repair, so nothing is downloaded and nothing runs.
            if (missing != null && missing.Count == 0)
            {
                session.Cleanup();
                ShowResult(true, S.AlreadyInstalledTitle,
                    S.AlreadyInstalled(manifest.Product, manifest.Version), false);
                return;
            }

            // What the record knows from a signed build is not what is asked for now: only the
            // extra part is downloaded and the existing installation receives it.
            bool modify = missing != null && session.Installed.Trusted;
            // Only the missing components go on; ShowProgress is given modify, so the installer
            // row and its size are left out.
            if (modify) selection = missing;

            // Runs on the UI thread before any thread starts; only DiskSpaceException is handled
            // here, and it shows a result with retry without downloading anything.
            try { session.CheckDisk(selection, !modify); }
            catch (DiskSpaceException e)
            {
                ShowResult(false, S.ErrorTitle, S.DiskError(e.Drive, S.Size(e.Needed), S.Size(e.Free)), true);
                return;
            }

            Log.Write("{0}: {1}", modify ? "add" : "install",
                string.Join(",", selection.Select(c => c.Id).ToArray()));
            ShowProgress(selection, modify);
            // The selection passed to Run is not null, so a failure anywhere in this body is shown
            // as retryable.
            Run(delegate
            {
                if (modify)
                {
                    session.AddComponents(selection);
                    session.Cleanup();
                    BeginInvoke(new Action(delegate
                    {
                        ShowResult(true, S.DoneTitle, S.ComponentsAdded, false);
                    }));
                    return;
                }

                string exe = session.PrepareInstaller(selection);
                // With NoLaunch the prepared installer's path is shown as the success message
                // instead of being started.
                if (session.Options.NoLaunch)
                {
                    BeginInvoke(new Action(delegate { ShowResult(true, S.DoneTitle, exe, false); }));
                    return;
                }
                var process = session.StartInstaller(exe);
                // Waits up to 60 seconds for a window; a zero handle still reaches HandOver, which
                // then sets the phase without minimising this form.
                IntPtr window = session.WaitForWindow(process, TimeSpan.FromSeconds(60));
                // HandOver is only queued while the installer is still running; if it has already
                // exited, the code goes straight to the checks below.
                if (!process.HasExited)
                    BeginInvoke(new Action(delegate { HandOver(window); }));
                // The worker blocks here for the installer's whole run, and working stays true, so
                // closing the window in the meantime only hides it.
                process.WaitForExit();
                Log.Write("installer exited with code {0}", process.ExitCode);
                if (session.InstalledNow(selection))
                {
                    // Everything the box needs is in place, so the leftovers are dropped rather
                    // than offered. The installer's own exit code is not trusted on its own.
                    session.Cleanup();
                    // working is cleared before Close so OnFormClosing neither hides the window
                    // nor asks for confirmation.
                    BeginInvoke(new Action(delegate { working = false; ExitCode = 0; Close(); }));
                    return;
                }
                // The confirmation that did not go through must not leave the package behind: a
                // retry has to download a component the visitor actually asked for, while
                // everything that downloaded before it stays and is not downloaded again.
                session.DropPack();
                BeginInvoke(new Action(delegate
                {
                    // Cleared so a later second launch brings this form forward rather than the
                    // closed installer window, and the form is restored if HandOver minimised it.
                    installerWindow = IntPtr.Zero;
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    // HasCache decides whether the not-finished screen offers deleting the
                    // downloads.
                    ShowNotFinished(KeptText(), session.HasCache());
                }));
            }, selection);
        }

        private void ShowProgress(List<Component> selection, bool modify)
        {
            var manifest = session.Manifest;
            body.Controls.Clear();
            rows.Clear();
            // Example: an installer of 5 MB plus components of 100 MB and 20 MB gives 125 MB for a
            // fresh install, or 120 MB when modifying.
            long total = (modify ? 0 : manifest.Installer.Size) + selection.Sum(c => c.Size);

            phaseLabel = MakeLabel(modify ? S.AddingTitle : S.DownloadingTitle(manifest.Product),
                24, 14, 512, 26, Ink);
            phaseLabel.Font = new Font("Segoe UI Semibold", 12f);
            why = MakeLabel(modify ? S.WhyAdd(S.Size(total)) : S.WhyDownload(S.Size(total)), 24, 44, 512, 22, Muted);
            body.Controls.AddRange(new Control[] { phaseLabel, why });

            int y = 76;
            // The installer row comes first when present; UpdateProgress pairs rows with
            // downloader jobs by position, so this order is the one it relies on.
            if (!modify) AddRow(S.InstallerTitle, S.InstallerDescription, manifest.Installer.Size, ref y);
            foreach (var c in selection)
                AddRow(c.Title, c.Description, c.Size, ref y);

            // Rows start at 76 and take 40 each: five rows end at 276, so the bar sits at 383;
            // nine rows end at 436, which pushes it down to 442.
            int barTop = Math.Max(y + 6, 383);
            bar = new Bar { Bounds = R(24, barTop, 512, 6), Fill = Accent, Track = Color.FromArgb(228, 238, 246) };
            totalLine = MakeLabel("", 24, barTop + 14, 512, 20, Ink);
            hint = MakeLabel(S.ResumeHint, 24, barTop + 38, 512, 20, Muted);
            hint.Font = new Font("Segoe UI", 8.5f);
            body.Controls.AddRange(new Control[] { bar, totalLine, hint });

            ShowOfflineLink(false);
            SetButtons(null, null, S.Cancel, Close);
            primary.Visible = false;
            // Old samples are dropped so speed is measured only from this download onward.
            samples.Clear();
            timer.Start();
        }

        private void AddRow(string name, string description, long size, ref int y)
        {
            // Done starts at -1 while State already defaults to Waiting, so the first
            // SetRow(Waiting, 0) below is not skipped and the labels get their text.
            var row = new Row { Size = size };
            row.Mark = MakeLabel("", 24, y, 20, 20, Muted);
            row.Mark.AutoEllipsis = false;
            row.Mark.Font = new Font("Segoe UI Symbol", 10f);
            var nameLabel = MakeLabel(name, 46, y, 320, 20, Ink);
            nameLabel.Font = new Font("Segoe UI Semibold", 9.5f);
            row.Right = MakeLabel("", 366, y + 1, 170, 20, Muted);
            row.Right.TextAlign = ContentAlignment.TopRight;
            var desc = MakeLabel(description, 46, y + 19, 490, 18, Muted);
            desc.Font = new Font("Segoe UI", 8.5f);
            body.Controls.AddRange(new Control[] { row.Mark, nameLabel, row.Right, desc });
            rows.Add(row);
            SetRow(row, RowState.Waiting, 0);
            y += 40;
        }

        private enum RowState { Waiting, Active, Done }
        private sealed class Row
        {
            public Label Mark, Right;
            public long Size, Done = -1;
            public RowState State = RowState.Waiting;
        }

        private void SetRow(Row row, RowState state, long done)
        {
            // Returns early when nothing changed, so the four ticks a second do not rewrite the
            // same label text.
            if (row.State == state && row.Done == done) return;
            row.State = state;
            row.Done = done;
            switch (state)
            {
                case RowState.Done:
                    row.Mark.Text = "✓"; row.Mark.ForeColor = Success;
                    row.Right.Text = S.Size(row.Size); row.Right.ForeColor = Muted;
                    break;
                case RowState.Active:
                    row.Mark.Text = "↓"; row.Mark.ForeColor = Accent;
                    row.Right.Text = S.PartProgress(S.Size(done), S.Size(row.Size));
                    row.Right.ForeColor = Ink;
                    break;
                default:
                    row.Mark.Text = "•"; row.Mark.ForeColor = Muted;
                    row.Right.Text = S.Size(row.Size); row.Right.ForeColor = Muted;
                    break;
            }
        }

        private void ShowOfflineLink(bool show)
        {
            var manifest = session.Manifest;
            footerLink.Text = S.OfflineLink;
            // The link is only shown when asked for and when the manifest actually gives an
            // offline address.
            footerLink.Visible = show && manifest != null && !string.IsNullOrEmpty(manifest.OfflineUrl);
        }

        private void Progress(int state, double value)
        {
            if (taskbar != null) taskbar.Set(state, value);
        }

        private string KeptText()
        {
            long size = session.CacheBytes();
            // Anything under 1 << 20 = 1,048,576 bytes counts as nothing kept and gives null; for
            // example 500 KB gives null and 3 MB gives formatted text.
            return size < (1 << 20) ? null : S.Size(size);
        }

        private void UpdateProgress()
        {
            if (bar == null || bar.IsDisposed) return;
            // Called on every tick before the phase is checked, including phases that set no bar
            // value.
            bar.Tick();
            string phase = session.Phase;
            var downloader = session.Downloader;

            // Phases are S strings compared by value, so session.Phase must be set to these same S
            // members for any branch to match.
            if (phase == S.Downloading && downloader != null)
            {
                var jobs = downloader.Jobs;
                // Rows and jobs are paired by index, and the loop stops at the shorter of the two
                // lists.
                for (int i = 0; i < rows.Count && i < jobs.Count; i++)
                {
                    var job = jobs[i];
                    // The downloader thread writes job.Done; Interlocked.Read keeps the 64-bit
                    // value from being read half-written in a 32-bit process.
                    long done = Interlocked.Read(ref job.Done);
                    // An active job shows as Active even when complete; an inactive one is Done
                    // only once its bytes reach its size.
                    SetRow(rows[i], job.Active ? RowState.Active : done >= job.Size ? RowState.Done : RowState.Waiting, done);
                }
                long total = downloader.Done;
                // At least 1 so an unknown or zero total cannot divide by zero; the bar then stays
                // at 0.
                long all = Math.Max(1, downloader.Total);
                bar.Value = (double)total / all;

                double now = clock.Elapsed.TotalSeconds;
                samples.Enqueue(new KeyValuePair<double, long>(now, total));
                while (samples.Count > 2 && now - samples.Peek().Key > 6) samples.Dequeue();
                string speed = null, remaining = null;
                var first = samples.Peek();
                // Needs more than 1.5 seconds of history and some growth; otherwise speed and
                // remaining stay null and TotalProgress gets no rate.
                if (now - first.Key > 1.5 && total > first.Value)
                {
                    // Example: the oldest sample is 20 MB at 10.0 s and now it is 28 MB at 14.0 s,
                    // so the rate is 2 MB/s; with 100 MB in all, 72 MB remain, which is 36
                    // seconds.
                    double rate = (total - first.Value) / (now - first.Key);
                    speed = S.PerSecond(S.Size((long)rate));
                    remaining = S.Duration(TimeSpan.FromSeconds((all - total) / rate));
                }
                totalLine.Text = S.TotalProgress(S.Size(total), S.Size(all), speed, remaining);
                Progress(2, bar.Value);
            }
            else if (phase == S.Building || phase == S.Applying || phase == S.Launching)
            {
                // Once building, applying or launching begins, every download row is shown as
                // finished at its full size.
                foreach (var r in rows) SetRow(r, RowState.Done, r.Size);
                phaseLabel.Text = phase;
                if (phase == S.Launching)
                {
                    InstallerPhase();
                    bar.Marquee = true;
                    totalLine.Text = S.LaunchingHint;
                    Progress(1, 0);
                }
                else
                {
                    // Clamped to 1 and 0 when BuildTotal is zero; Applying shows a marquee instead
                    // of this value.
                    bar.Value = session.BuildTotal > 0 ? Math.Min(1, (double)session.BuildDone / session.BuildTotal) : 0;
                    bar.Marquee = phase == S.Applying;
                    totalLine.Text = phase == S.Building ? S.BuildingHint : "";
                    Progress(phase == S.Applying ? 1 : 2, bar.Value);
                }
            }
            else if (phase == S.InstallerOpen)
            {
                // Reached after HandOver sets the phase; the bar is full and the buttons go,
                // because the installer now owns the next steps.
                InstallerPhase();
                foreach (var r in rows) SetRow(r, RowState.Done, r.Size);
                phaseLabel.Text = S.InstallerOpen;
                bar.Value = 1;
                totalLine.Text = S.InstallerRunning;
                Progress(0, 0);
            }
        }

        // The installer has the rest on screen, so the downloading lines are gone then and
        // with them their meaning.
        private void InstallerPhase()
        {
            if (hint != null) hint.Visible = false;
            // Only rebinds when a button is still visible, so repeated ticks in these phases do
            // not redo the footer.
            if (secondary.Visible || primary.Visible) SetButtons(null, null, null, null);
        }

        // ------------------------------------------------------------ finish

        private void ShowResult(bool ok, string heading, string message, bool canRetry)
        {
            // Stopping the timer keeps UpdateProgress from drawing over the result, and clearing
            // working lets the window close without a prompt.
            timer.Stop();
            working = false;
            // The form may have been hidden while the installer ran; a result must be seen, so it
            // is shown again.
            if (!Visible) Show();
            body.Controls.Clear();
            // The offline download link appears only on failure screens.
            ShowOfflineLink(!ok);

            var icon = new PictureBox
            {
                Image = StatusIcon(ok ? Success : Warning, ok, D(32)),
                Bounds = R(24, 36, 32, 32),
            };
            var head = MakeLabel(heading, 68, 38, 468, 26, Ink);
            head.Font = new Font("Segoe UI Semibold", 12f);
            var text = MakeLabel(message, 68, 72, 468, 120, Ink);
            body.Controls.AddRange(new Control[] { icon, head, text });

            if (ok)
            {
                ExitCode = 0;
                SetButtons(S.Close, Close, null, null);
            }
            else if (canRetry)
            {
                // Retry starts the program again with the same options and closes this copy.
                SetButtons(S.Retry, delegate { Program.Restart(session.Options); Close(); }, S.OpenLog, OpenLog);
            }
            else
            {
                SetButtons(S.Close, Close, S.OpenLog, OpenLog);
            }
            Progress(ok ? 0 : 4, 1);
            // A window under someone else's screenshotting stays in the foreground on its own.
            if (session.Options.RenderUi == null) Native.Flash(Handle);
        }

        private void ShowNotFinished(string kept, bool canDelete)
        {
            ShowResult(false, S.NotFinishedTitle, S.NotFinished(kept), true);
            // ShowResult has just offered Retry and Open log; when there are cached files the
            // secondary becomes Delete files instead.
            if (canDelete)
                SetButtons(S.Retry, delegate { Program.Restart(session.Options); Close(); }, S.DeleteFiles, DeleteDownloads);
        }

        // Deleting from the screen that said where the files were: the visitor is not sent to
        // Explorer to remove them themselves. The button is only offered while there are files.
        private void DeleteDownloads()
        {
            // When Cleanup reports failure, the not-finished screen is redrawn with whatever size
            // is still on disk.
            if (!session.Cleanup())
            {
                ShowNotFinished(KeptText(), true);
                return;
            }
            ShowResult(false, S.NotFinishedTitle, S.FilesDeleted, true);
            // With the files gone, Delete no longer applies and the secondary becomes Close.
            SetButtons(S.Retry, delegate { Program.Restart(session.Options); Close(); }, S.Close, Close);
        }

        private void OpenLog()
        {
            if (Log.FilePath != null) Program.OpenUnelevated(Log.FilePath);
        }

        // ------------------------------------------------------------ plumbing

        private void Run(Action work, List<Component> selection)
        {
            // Set before the thread starts, so a close that comes while the thread is starting up
            // is already treated as cancelling.
            working = true;
            worker = new Thread(delegate()
            {
                try { work(); }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    Log.Write("failed: {0}", e);
                    // The form may already be gone, and BeginInvoke on it would fail, so the error
                    // is only logged.
                    if (IsDisposed) return;
                    string message = Describe(e);
                    // Example: a failed manifest load passes a null selection, and the manifest is
                    // still null, so retry is offered; the install body passes its selection, so
                    // it is offered too.
                    bool retryable = selection != null || session.Manifest == null;
                    BeginInvoke(new Action(delegate
                    {
                        // The window may be minimised after a handover, so it is restored before
                        // the error is shown.
                        WindowState = FormWindowState.Normal;
                        ShowResult(false, S.ErrorTitle, message, retryable);
                    }));
                }
            }) { IsBackground = true, Name = "setup" };
            worker.Start();
        }

        private static string Describe(Exception e)
        {
            // Network causes are checked first, including an IOException whose message mentions a
            // connection; the specific setup exceptions follow, and anything else shows its own
            // message.
            if (e is System.Net.WebException || e.InnerException is System.Net.WebException ||
                (e is IOException && e.Message.Contains("connection")))
                return S.NetworkError;
            if (e is ChecksumException) return S.ChecksumError;
            if (e is SignatureException) return S.SignatureError;
            if (e is ElevationCancelledException) return S.ElevationCancelled;
            var disk = e as DiskSpaceException;
            if (disk != null) return S.DiskError(disk.Drive, S.Size(disk.Needed), S.Size(disk.Free));
            return S.UnexpectedError(e.Message);
        }

        // Another run of the same package (a double click, a second tab, or the copy Windows
        // starts after a visitor clicked Yes but not Continue) shows up where the first one is.
        private void ShowAgain()
        {
            Log.Write("another copy was started, showing this one");
            // When the installer's window still exists it is restored and brought forward instead,
            // since that is where the visitor has to act.
            if (installerWindow != IntPtr.Zero && Native.IsWindow(installerWindow))
            {
                if (Native.IsIconic(installerWindow)) Native.ShowWindow(installerWindow, 9);
                Native.SetForegroundWindow(installerWindow);
                return;
            }
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        // The installer's window is up: bring it to the front and step aside.
        private void HandOver(IntPtr window)
        {
            // Setting the phase before UpdateProgress makes the refresh show the installer-open
            // state at once, and makes OnFormClosing treat a close as a hide from now on.
            session.Phase = S.InstallerOpen;
            if (window != IntPtr.Zero)
            {
                installerWindow = window;
                Native.SetForegroundWindow(window);
                WindowState = FormWindowState.Minimized;
            }
            UpdateProgress();
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // A zero message number is never matched, so ordinary messages are not mistaken for
            // the activation request.
            if (Program.ActivateMessage != 0 && m.Msg == Program.ActivateMessage)
            {
                ShowAgain();
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (working)
            {
                string phase = session.Phase;
                // Both phases count as handed over, because the installer process has started or
                // is about to.
                bool handedOver = phase == S.Launching || phase == S.InstallerOpen;
                // Once the installer is running, closing only hides this window; it comes back
                // if the installer does not finish.
                if (handedOver && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Log.Write("window hidden while the installer runs");
                    Hide();
                    return;
                }
                // Only a close by the visitor asks for confirmation; closes for other reasons,
                // such as Windows shutting down, go straight on.
                if (e.CloseReason == CloseReason.UserClosing &&
                    MessageBox.Show(this, S.ConfirmCancel(KeptText()),
                        "ZennoPoster", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Nothing is deleted on the way out: what was downloaded stays for the next run.
                if (handedOver) Log.Write("closed while the installer runs ({0})", e.CloseReason);
                else
                {
                    session.Cancel.Cancel();
                    Log.Write("cancelled ({0})", e.CloseReason);
                    // Waits up to five seconds for the worker to see the cancellation; after that
                    // the close goes on even if it is still running.
                    if (worker != null && worker.IsAlive) worker.Join(5000);
                }
                working = false;
            }
            base.OnFormClosing(e);
        }

        private void SetButtons(string primaryText, Action primaryClick, string secondaryText, Action secondaryClick)
        {
            primary.Visible = primaryText != null;
            primary.Enabled = true;
            primary.Text = primaryText ?? "";
            primaryAction = primaryClick;
            secondary.Visible = secondaryText != null;
            secondary.Text = secondaryText ?? "";
            secondaryAction = secondaryClick;
            // A lone secondary button moves into the primary's slot on the right; otherwise it
            // goes back to its usual place to the left.
            if (primaryText == null && secondaryText != null) secondary.Bounds = primary.Bounds; else secondary.Bounds = R(274, 14, 124, 32);
            // Enter triggers the primary button only while it is visible; with no primary, Enter
            // does nothing.
            AcceptButton = primary.Visible ? (IButtonControl)primary : null;
        }

        private void StyleButton(Button b, bool isPrimary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = isPrimary ? 0 : 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(201, 206, 212);
            b.BackColor = isPrimary ? ButtonBlue : Color.White;
            b.ForeColor = isPrimary ? Color.White : Ink;
            b.FlatAppearance.MouseOverBackColor = isPrimary ? ButtonBlueHover : Color.FromArgb(239, 242, 245);
            b.FlatAppearance.MouseDownBackColor = isPrimary ? ButtonBlueHover : Color.FromArgb(228, 232, 236);
            b.Font = new Font("Segoe UI Semibold", 9.5f);
            b.UseVisualStyleBackColor = false;
            // Only the primary button changes colour when disabled; the secondary keeps its look.
            b.EnabledChanged += delegate { if (isPrimary) b.BackColor = b.Enabled ? ButtonBlue : Color.FromArgb(169, 201, 222); };
        }

        private Label MakeLabel(string text, int x, int y, int w, int h, Color color)
        {
            // Labels have fixed bounds, and AutoEllipsis cuts text that is too long with an
            // ellipsis instead of spilling over other controls.
            return new Label { Text = text, Bounds = R(x, y, w, h), ForeColor = color, AutoEllipsis = true };
        }

        // Drawn rather than taken from Segoe UI Emoji: the ✓ and ✗ emoji are rendered with
        // the colour emoji font on Windows 10 and Server 2019, which ignores the colour it
        // is given and shows a dark lozenge instead of the result.
        private static Bitmap StatusIcon(Color color, bool ok, int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The circle is drawn one pixel short of the bitmap on each axis so its
                // anti-aliased edge is not clipped.
                using (var fill = new SolidBrush(color)) g.FillEllipse(fill, 0, 0, size - 1, size - 1);
                // The stroke is a tenth of the size, 3.2 pixels for the 32-pixel icon.
                using (var pen = new Pen(Color.White, size / 10f))
                {
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    float s = size;
                    if (ok)
                        g.DrawLines(pen, new[] { new PointF(s * 0.28f, s * 0.52f), new PointF(s * 0.44f, s * 0.67f), new PointF(s * 0.73f, s * 0.36f) });
                    else
                    {
                        g.DrawLine(pen, s / 2, s * 0.26f, s / 2, s * 0.56f);
                        // A stroke only 0.01 of the size long, drawn with round caps, shows as the
                        // dot under the bar; at 32 pixels the bar runs from about 8.3 to 17.9,
                        // with the dot near 23.
                        g.DrawLine(pen, s / 2, s * 0.72f, s / 2, s * 0.73f);
                    }
                }
            }
            return bitmap;
        }

        // ------------------------------------------------------------ rendering

        // Prepares the named page and saves it as a picture, without downloading the components.
        public int Render(string path, string page)
        {
            StartPosition = FormStartPosition.Manual;
            // Shown far off any screen and kept out of the taskbar so the page can be painted
            // without the visitor seeing it.
            Location = new Point(-20000, -20000);
            ShowInTaskbar = false;
            Show();
            // The manifest loads on the UI thread here, because no worker is started in this mode.
            session.Load();
            var manifest = session.Manifest;
            title.Text = manifest.Product;
            Text = manifest.Product;
            subtitle.Text = S.Subtitle(manifest.Version);

            if (page == "error") ShowResult(false, S.ErrorTitle, S.NetworkError, true);
            else if (page == "signature") ShowResult(false, S.ErrorTitle, S.SignatureError, true);
            else if (page == "installed") ShowResult(true, S.AlreadyInstalledTitle, S.AlreadyInstalled(manifest.Product, manifest.Version), false);
            else if (page == "notfinished") ShowNotFinished(S.Size(1023000000L), true);
            else if (page == "deleted") { ShowResult(false, S.NotFinishedTitle, S.FilesDeleted, true); SetButtons(S.Retry, null, S.Close, null); }
            else if (page == "add")
            {
                ShowProgress(session.Resolve(null).Where(c => !c.Required).ToList(), true);
                // ShowProgress starts the timer; stopping it keeps live polling from overwriting
                // the staged values below.
                timer.Stop();
            }
            else
            {
                ShowProgress(session.Resolve(null), false);
                timer.Stop();
                if (page == "building") { foreach (var r in rows) SetRow(r, RowState.Done, r.Size); phaseLabel.Text = S.Building; bar.Value = 0.6; totalLine.Text = S.BuildingHint; }
                else if (page == "launching")
                {
                    foreach (var r in rows) SetRow(r, RowState.Done, r.Size);
                    phaseLabel.Text = S.Launching;
                    InstallerPhase();
                    bar.Marquee = true;
                    for (int i = 0; i < 15; i++) bar.Tick();
                    totalLine.Text = S.LaunchingHint;
                }
                else
                {
                    long all = rows.Sum(r => r.Size);
                    long done = 0;
                    // Rows 0 and 1 are shown as done and rows 2 to 4 as active at 55, 30 and 10
                    // percent; any further rows wait with nothing downloaded.
                    int[] percent = { 100, 100, 55, 30, 10 };
                    for (int i = 0; i < rows.Count; i++)
                    {
                        long d = i < percent.Length ? rows[i].Size * percent[i] / 100 : 0;
                        SetRow(rows[i], i < 2 ? RowState.Done : i < percent.Length ? RowState.Active : RowState.Waiting, d);
                        done += d;
                    }
                    bar.Value = (double)done / all;
                    // The speed shown is 2 << 20 = 2,097,152 bytes per second, and the time left
                    // is the remaining bytes divided by that, using whole-number division.
                    totalLine.Text = S.TotalProgress(S.Size(done), S.Size(all), S.PerSecond(S.Size(2 << 20)),
                        S.Duration(TimeSpan.FromSeconds((all - done) / (2 << 20))));
                }
            }
            // Lets pending layout and paint messages run so the bitmap captures the finished page.
            Application.DoEvents();
            using (var bitmap = new Bitmap(Width, Height))
            {
                // The capture covers the whole window, border and title bar included, because it
                // uses Width and Height rather than the client size.
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            Close();
            return 0;
        }
    }
}
