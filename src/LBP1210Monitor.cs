/*
 * Shows the state of a print job that another process reports through a key=value status file, and
 * sends user commands back by writing flag files into the same shared directory. A WinForms timer
 * on the form rereads the status file every half second through StatusSnapshot, polls WMI for this
 * printer's queued job at most every two seconds, and turns state changes into labels, progress,
 * tray balloons and tones built by SoundAlerts. Closing the window only hides it to the tray, and
 * the tray menu's exit item really quits. Main admits one instance through a named mutex and can
 * start hidden or just play a test tone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LBP1210StatusMonitor {
    /// <summary>
    /// Holds one reading of the status file; the field initialisers are the result returned when
    /// the file is missing or cannot be read.
    /// </summary>
    internal sealed class StatusSnapshot {
        public string State = "idle";
        public string Message = "Ready";
        public int Page;

        /// <summary>
        /// Parses lines of the form key=value with case-insensitive keys, where a later duplicate
        /// key overwrites an earlier one. Fields are assigned only after the whole file has been
        /// read, so a read failure returns the defaults and never a half-filled snapshot. A page
        /// value that is not an integer leaves Page at 0.
        /// </summary>
        public static StatusSnapshot Read(string path) {
            StatusSnapshot snapshot = new StatusSnapshot();
            if (!File.Exists(path)) return snapshot;
            try {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Sharing ReadWrite and Delete lets the reporting process keep the file open,
                // rewrite it or replace it while this read is in progress.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    using (StreamReader reader = new StreamReader(stream)) {
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            int index = line.IndexOf('=');
                            // Requiring index > 0 skips lines with no '=' and lines that start
                            // with '=', because both would give an empty key; a value may itself
                            // contain further '=' characters, since only the first one splits the
                            // line.
                            if (index > 0) values[line.Substring(0, index)] = line.Substring(index + 1);
                        }
                    }
                }
                string value;
                if (values.TryGetValue("state", out value)) snapshot.State = value;
                if (values.TryGetValue("message", out value)) snapshot.Message = value;
                int page;
                if (values.TryGetValue("page", out value) && int.TryParse(value, out page)) snapshot.Page = page;
            } catch {}
            return snapshot;
        }
    }

    /// <summary>
    /// Builds each alert as a 16-bit mono PCM WAV in memory and plays it synchronously, so the
    /// caller waits until the last tone ends.
    /// </summary>
    internal static class SoundAlerts {
        private const int SampleRate = 22050;

        public static void Start() { PlaySequence(660, 880); }
        public static void Complete() { PlaySequence(660, 880, 1040); }
        public static void Error() { PlaySequence(880, 440); }

        /// <summary>
        /// Writes one tone per frequency with silent gaps only between tones. For three frequencies
        /// the total is 3 * 2866 + 2 * 771 = 10140 samples, giving a data chunk of 20280 bytes. Any
        /// failure in building or playing the sound is swallowed, so a missing audio device just
        /// means no sound.
        /// </summary>
        private static void PlaySequence(params int[] frequencies) {
            try {
                int toneSamples = 2866;
                int gapSamples = 771;
                int totalSamples = frequencies.Length * toneSamples + Math.Max(0, frequencies.Length - 1) * gapSamples;
                using (MemoryStream stream = new MemoryStream()) {
                    using (BinaryWriter writer = new BinaryWriter(stream)) {
                        int dataSize = totalSamples * 2;
                        // The standard RIFF/WAVE header: the RIFF size counts the 36 header bytes
                        // after it plus the data, then come a 16-byte fmt chunk (PCM format 1, one
                        // channel, byte rate of two bytes per sample, block align 2, 16 bits) and
                        // the data chunk size. The char arrays come out as one byte per letter
                        // because the letters are ASCII.
                        writer.Write(new char[] { 'R','I','F','F' });
                        writer.Write(36 + dataSize);
                        writer.Write(new char[] { 'W','A','V','E' });
                        writer.Write(new char[] { 'f','m','t',' ' });
                        writer.Write(16);
                        writer.Write((short)1);
                        writer.Write((short)1);
                        writer.Write(SampleRate);
                        writer.Write(SampleRate * 2);
                        writer.Write((short)2);
                        writer.Write((short)16);
                        writer.Write(new char[] { 'd','a','t','a' });
                        writer.Write(dataSize);
                        for (int index = 0; index < frequencies.Length; index++) {
                            for (int sample = 0; sample < toneSamples; sample++) {
                                // Linear fade over 150 samples at each end of a tone to avoid
                                // clicks; at sample 75 the envelope is 0.5, and from sample 150
                                // until 150 samples before the end it stays at 1.
                                double envelope = Math.Min(1, Math.Min(sample / 150.0, (toneSamples - sample - 1) / 150.0));
                                short value = (short)(6500 * envelope * Math.Sin(2 * Math.PI * frequencies[index] * sample / SampleRate));
                                writer.Write(value);
                            }
                            if (index + 1 < frequencies.Length) {
                                for (int gap = 0; gap < gapSamples; gap++) writer.Write((short)0);
                            }
                        }
                        writer.Flush();
                        // Rewinds the stream so SoundPlayer reads the WAV from its header rather
                        // than from the end of what was written.
                        stream.Position = 0;
                        using (SoundPlayer player = new SoundPlayer(stream)) player.PlaySync();
                    }
                }
            } catch {}
        }
    }

    /// <summary>
    /// Window and tray icon that display the status snapshot and the printer's Windows job, and
    /// hold the command buttons.
    /// </summary>
    internal sealed class MonitorForm : Form {
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr job, int command);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr printer);

        private const string DataDirectory = @"C:\ProgramData\LBP1210";
        private readonly string statusPath;
        private readonly string pausePath;
        private readonly string cancelPath;
        private readonly string resetPath;
        private readonly Label documentLabel = new Label();
        private readonly Label stateLabel = new Label();
        private readonly Label pageLabel = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button pauseButton = new Button();
        private readonly Button cancelButton = new Button();
        private readonly Button resetButton = new Button();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Starts as idle, so if the monitor launches while the file already reports an active
        /// state, the first tick counts it as a transition and plays the start tone.
        /// </summary>
        private string previousState = "idle";
        private int totalPages;
        /// <summary>
        /// MinValue makes the first tick query WMI at once.
        /// </summary>
        private DateTime lastJobQuery = DateTime.MinValue;
        /// <summary>
        /// Set only when the state changes to completed or cancelled; the auto-hide check waits
        /// until this is set.
        /// </summary>
        private DateTime completedAt = DateTime.MinValue;
        /// <summary>
        /// Set only by the tray exit item so that OnFormClosing lets a user-initiated close through
        /// instead of hiding.
        /// </summary>
        private bool allowExit;
        /// <summary>
        /// Id of the printer job found by the last WMI query, or 0 when none was found; CancelJob
        /// uses it only when it is positive.
        /// </summary>
        private int currentJobId;

        /// <summary>
        /// showInitially false keeps the window out of sight and leaves only the tray icon; it is
        /// applied in Shown because Application.Run makes the form visible after construction.
        /// </summary>
        public MonitorForm(bool showInitially) {
            statusPath = Path.Combine(DataDirectory, "status.ini");
            pausePath = Path.Combine(DataDirectory, "pause.flag");
            cancelPath = Path.Combine(DataDirectory, "cancel.flag");
            resetPath = Path.Combine(DataDirectory, "reset.flag");
            Text = "Canon LBP-1210 Status Monitor";
            ClientSize = new Size(500, 285);
            MinimumSize = new Size(500, 324);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = SystemIcons.Application;
            Font = new Font("Segoe UI", 9F);

            var title = new Label { Text = "Canon LBP-1210", Font = new Font("Segoe UI", 16F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 18) };
            var separator = new Label { BorderStyle = BorderStyle.Fixed3D, AutoSize = false, Location = new Point(22, 58), Size = new Size(455, 2) };
            documentLabel.Text = "Tai lieu: dang cho lenh in";
            documentLabel.Location = new Point(25, 76);
            documentLabel.Size = new Size(445, 24);
            stateLabel.Text = "Trang thai: San sang";
            stateLabel.Location = new Point(25, 106);
            stateLabel.Size = new Size(445, 44);
            pageLabel.Text = "Trang: 0";
            pageLabel.Location = new Point(25, 154);
            pageLabel.Size = new Size(445, 22);
            progress.Location = new Point(25, 181);
            progress.Size = new Size(445, 20);
            progress.Style = ProgressBarStyle.Marquee;

            pauseButton.Text = "Tam dung";
            pauseButton.Location = new Point(25, 222);
            pauseButton.Size = new Size(130, 36);
            pauseButton.Click += delegate { TogglePause(); };
            cancelButton.Text = "Huy lenh in";
            cancelButton.Location = new Point(183, 222);
            cancelButton.Size = new Size(130, 36);
            cancelButton.Click += delegate { CancelJob(); };
            resetButton.Text = "Reset may in";
            resetButton.Location = new Point(340, 222);
            resetButton.Size = new Size(130, 36);
            // Reset has no local state to flip, so it only drops a reset flag for the other
            // process to act on.
            resetButton.Click += delegate { SendCommand(resetPath); };

            Controls.AddRange(new Control[] { title, separator, documentLabel, stateLabel, pageLabel, progress, pauseButton, cancelButton, resetButton });

            var menu = new ContextMenuStrip();
            menu.Items.Add("Mo cua so", null, delegate { ShowWindow(); });
            menu.Items.Add("Thu am thanh", null, delegate { SoundAlerts.Complete(); });
            menu.Items.Add("Thoat", null, delegate { allowExit = true; Close(); });
            tray.Text = "Canon LBP-1210 Status Monitor";
            tray.Icon = SystemIcons.Application;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowWindow(); };
            tray.Visible = true;

            FormClosing += OnFormClosing;
            Shown += delegate { if (!showInitially) Hide(); };
            // A WinForms timer ticks on the UI thread, which lets RefreshStatus update controls
            // directly; at 500 ms every fourth tick or so also runs the two-second WMI query.
            timer.Interval = 500;
            timer.Tick += delegate { RefreshStatus(); };
            timer.Start();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e) {
            // A user clicking the close box only hides the window. Other close reasons, and the
            // tray exit item, go on to close and remove the tray icon so it does not linger after
            // the process ends.
            if (!allowExit && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                return;
            }
            tray.Visible = false;
        }

        /// <summary>
        /// Any state not listed, including idle and an empty or unknown value, shows the ready
        /// text.
        /// </summary>
        private static string StateText(string state) {
            switch (state) {
                case "starting": return "Dang bat dau lenh in";
                case "preparing": return "Da ket noi may in";
                case "printing": return "Dang in";
                case "paused": return "Da tam dung";
                case "disconnected": return "Mat ket noi USB hoac nguon may in";
                case "out_of_paper": return "Het giay - hay nap them giay";
                case "paper_jam": return "Ket giay - hay lay giay ket ra";
                case "door_open": return "Nap may in dang mo";
                case "no_cartridge": return "Chua co hop muc";
                case "resetting": return "Dang reset ket noi may in";
                case "retrying": return "Dang in lai trang bi gian doan";
                case "completed": return "Da in xong";
                case "cancelled": return "Da huy lenh in";
                case "service_error": return "May in bao loi can kiem tra";
                case "waiting": return "Dang cho may in san sang";
                default: return "San sang";
            }
        }

        /// <summary>
        /// Error states also count as active, so going from idle straight to paper_jam plays the
        /// start tone and then the error tone on the same tick.
        /// </summary>
        private static bool IsActive(string state) { return state != "idle" && state != "completed" && state != "cancelled"; }
        private static bool IsError(string state) { return state == "disconnected" || state == "out_of_paper" || state == "paper_jam" || state == "door_open" || state == "no_cartridge" || state == "service_error"; }

        /// <summary>
        /// Labels and progress are refreshed on every tick, but tones, balloons and showing the
        /// window happen only when the state string differs from the previous tick's. The page
        /// counter comes from the status file, while the total page count comes from WMI, which may
        /// be up to two seconds old.
        /// </summary>
        private void RefreshStatus() {
            StatusSnapshot snapshot = StatusSnapshot.Read(statusPath);
            if ((DateTime.Now - lastJobQuery).TotalSeconds >= 2) { QueryWindowsJob(); lastJobQuery = DateTime.Now; }
            stateLabel.Text = "Trang thai: " + StateText(snapshot.State);
            pageLabel.Text = totalPages > 0 ? string.Format("Trang: {0} / {1}", snapshot.Page, totalPages) : string.Format("Trang: {0}", snapshot.Page);
            // The button caption follows the pause flag's presence on disk, so it changes on the
            // tick after TogglePause, not at the click.
            pauseButton.Text = File.Exists(pausePath) ? "Tiep tuc" : "Tam dung";
            if (totalPages > 0) {
                progress.Style = ProgressBarStyle.Continuous;
                // Maximum is set before Value and Value is clamped into 0..Maximum, because
                // ProgressBar throws on an out-of-range Value; a page of 7 with 5 total pages
                // shows as 5.
                progress.Maximum = Math.Max(1, totalPages);
                progress.Value = Math.Min(progress.Maximum, Math.Max(0, snapshot.Page));
            } else progress.Style = ProgressBarStyle.Marquee;

            if (snapshot.State != previousState) {
                // The start tone fires only on entering an active state from an inactive one;
                // starting followed by printing plays nothing more.
                if (IsActive(snapshot.State) && !IsActive(previousState)) {
                    SoundAlerts.Start();
                    ShowWindow();
                }
                if (IsError(snapshot.State)) { SoundAlerts.Error(); ShowWindow(); tray.ShowBalloonTip(5000, "Canon LBP-1210", StateText(snapshot.State), ToolTipIcon.Warning); }
                if (snapshot.State == "completed") { SoundAlerts.Complete(); completedAt = DateTime.Now; tray.ShowBalloonTip(3000, "Canon LBP-1210", "Da in xong.", ToolTipIcon.Info); }
                if (snapshot.State == "cancelled") completedAt = DateTime.Now;
                previousState = snapshot.State;
            }
            // Hides the window once a finished or cancelled state has lasted more than three
            // seconds, measured from the tick that saw the change.
            if ((snapshot.State == "completed" || snapshot.State == "cancelled") && Visible && completedAt != DateTime.MinValue && (DateTime.Now - completedAt).TotalSeconds > 3) Hide();
        }

        /// <summary>
        /// Takes the first WMI print job whose Name begins with the printer name followed by a
        /// comma, which is how Win32_PrintJob names jobs as printer, job id. The early return keeps
        /// the found values; only when no job matches are the document text, page total and job id
        /// reset. An exception leaves the previous values in place.
        /// </summary>
        private void QueryWindowsJob() {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,Document,TotalPages,JobId FROM Win32_PrintJob"))
                using (ManagementObjectCollection jobs = searcher.Get()) {
                    foreach (ManagementObject job in jobs) {
                        string name = Convert.ToString(job["Name"]);
                        if (name.StartsWith("Canon LBP-1210,", StringComparison.OrdinalIgnoreCase)) {
                            documentLabel.Text = "Tai lieu: " + Convert.ToString(job["Document"]);
                            int pages;
                            // TotalPages is only overwritten when it parses, so an unreadable
                            // value keeps the count from the previous query.
                            if (int.TryParse(Convert.ToString(job["TotalPages"]), out pages)) totalPages = pages;
                            int.TryParse(Convert.ToString(job["JobId"]), out currentJobId);
                            return;
                        }
                    }
                }
                documentLabel.Text = "Tai lieu: dang cho lenh in";
                totalPages = 0;
                currentJobId = 0;
            } catch {}
        }

        /// <summary>
        /// A command is the existence of a flag file; the content is just the current UTC time in
        /// round-trip format. The directory is created first so a command can be sent before the
        /// status writer has ever run.
        /// </summary>
        private static void SendCommand(string path) {
            try {
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(path, DateTime.UtcNow.ToString("O"));
            }
            catch (Exception error) { MessageBox.Show("Khong gui duoc lenh: " + error.Message, "Canon LBP-1210", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Deleting the existing pause flag resumes and creating it pauses; if the delete fails,
        /// the exception is swallowed and the flag stays.
        /// </summary>
        private void TogglePause() { try { if (File.Exists(pausePath)) File.Delete(pausePath); else SendCommand(pausePath); } catch {} }

        /// <summary>
        /// After confirmation it both drops the cancel flag for the other process and, when a job
        /// id is known from the last WMI query, asks the Windows spooler directly to act on that
        /// job, closing the printer handle even if SetJob fails.
        /// </summary>
        private void CancelJob() {
            if (MessageBox.Show("Ban co chac muon huy lenh in hien tai?", "Canon LBP-1210", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                SendCommand(cancelPath);
                IntPtr printer;
                if (currentJobId > 0 && OpenPrinter("Canon LBP-1210", out printer, IntPtr.Zero)) {
                    try { SetJob(printer, currentJobId, 0, IntPtr.Zero, 5); }
                    finally { ClosePrinter(printer); }
                }
            }
        }

        /// <summary>
        /// Restores a minimised window as well as showing a hidden one, then brings it to the
        /// front.
        /// </summary>
        private void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    }

    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // The test sound path plays once and exits before the mutex, so it works even while a
            // monitor is already running.
            if (args.Length > 0 && args[0].Equals("/testsound", StringComparison.OrdinalIgnoreCase)) { SoundAlerts.Complete(); return; }
            bool created;
            // The named mutex lets only the first instance run; a second launch returns at once.
            // Disposing it after Application.Run keeps ownership for the monitor's whole lifetime.
            using (new Mutex(true, "LBP1210StatusMonitor.SingleInstance", out created)) {
                if (!created) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A /startup launch starts the monitor hidden in the tray; any other launch opens
                // the window.
                bool startupLaunch = args.Length > 0 && args[0].Equals("/startup", StringComparison.OrdinalIgnoreCase);
                Application.Run(new MonitorForm(!startupLaunch));
            }
        }
    }
}
