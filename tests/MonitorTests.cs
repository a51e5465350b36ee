/*
 * Checks the status monitor from outside, with no public hooks. Each test writes status.ini or
 * spool job files, then pumps the message loop until a private label, button or progress bar shows
 * the expected text; these controls are read by reflection. Program.Main runs in-process through
 * RunMain, whose timer finds the running form, lets the test look at it, and then exits it.
 * Message boxes are answered by a timer that is started before the click. Tones are checked by
 * decoding sound.raw back into frequencies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace LBP1210StatusMonitor.Tests {
    // Each test runs in a new working directory: the data folder, spool/ and sound.raw are there.
    public sealed class MonitorTests : IDisposable {
        /// <summary>
        /// With Mono on Unix the backslashes are not separators and the path has no root, so this
        /// is one relative name; the data folder therefore lands in the per-test working directory.
        /// </summary>
        private const string DataFolder = @"C:\ProgramData\LBP1210";
        /// <summary>
        /// SecondInstanceExitsAtOnce holds this mutex to stand for a running monitor, and RunMain
        /// releases it after each run.
        /// </summary>
        private const string SingleInstance = "LBP1210StatusMonitor.SingleInstance";
        private static readonly string StatusFile = Path.Combine(DataFolder, "status.ini");
        /// <summary>
        /// The path is relative to the working directory. The stub reports this file as JobId 7
        /// with the Name "Canon LBP-1210, 7".
        /// </summary>
        private const string JobFile = "spool/Canon LBP-1210/7";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private MonitorForm form;
        /// <summary>
        /// Holds the text of the last message box that Answer dismissed.
        /// </summary>
        private string answered;

        public MonitorTests() {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        /// <summary>
        /// Stops the timer and hides the tray icon so neither outlives the test, then moves the
        /// working directory out of the folder before deleting it recursively.
        /// </summary>
        public void Dispose() {
            if (form != null) {
                Get<Timer>(form, "timer").Stop();
                Get<NotifyIcon>(form, "tray").Visible = false;
                form.Dispose();
            }
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
        }

        private void Open(bool showInitially) {
            form = new MonitorForm(showInitially);
            form.Show();
            // Pumps for about 300 ms so the messages from showing the form are handled before the
            // test writes any files.
            Pump(() => false, 300);
        }

        private static T Get<T>(object owner, string field) {
            // A field name that does not exist gives a null FieldInfo, so this line throws a
            // NullReferenceException.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private string Text(string label) { return Get<Control>(form, label).Text; }

        private static bool Pump(Func<bool> done, int milliseconds = 3000) {
            Stopwatch watch = Stopwatch.StartNew();
            // Runs the loop in 20 ms steps, with a default limit of 3 seconds. The final check
            // makes a condition met on the last step still count.
            while (!done() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        private static void Write(string file, string lines) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, lines);
        }

        private static void Menu(MonitorForm monitor, string item) {
            // The item text must match exactly; if no item matches, First throws.
            Get<NotifyIcon>(monitor, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(entry => entry.Text == item).PerformClick();
        }

        // Answers the next message box with the named button and keeps its text.
        private void Answer(string button) {
            // A modal box runs its own message loop and blocks the click that opened it, so this
            // timer has to be started before that click.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                // Disposing the timer at this point means a later box is never answered by it.
                timer.Dispose();
                // Reads the text from Mono's MessageBoxForm, which the type-name lookup above
                // depends on.
                answered = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Controls.OfType<Button>().First(choice => choice.Text == button).PerformClick();
            };
            timer.Start();
        }

        // What the sound stand-in wrote for the last sequence; Mono's player closes the ALSA device,
        // which writes the file, only when it is finalized.
        private static short[] Played() {
            // Forces the player to be finalized so that sound.raw is complete before it is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            byte[] bytes = File.ReadAllBytes("sound.raw");
            // Each sample is two bytes; an odd trailing byte is dropped.
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        // The frequency of each 2866-sample tone, from its sign changes.
        private static string Tones(short[] samples) {
            string tones = "";
            // Steps over one 2866-sample tone and a 771-sample gap, so the second tone starts at
            // sample 3637.
            for (int start = 0; start < samples.Length; start += 2866 + 771) {
                // Drops zero samples so that silence neither adds sign changes nor counts toward
                // the length.
                short[] tone = samples.Skip(start).Take(2866).Where(sample => sample != 0).ToArray();
                int changes = Enumerable.Range(1, tone.Length - 1).Count(index => (tone[index] > 0) != (tone[index - 1] > 0));
                // A period has two sign changes. For example, 120 changes in 2000 samples give 60
                // × 22050 / 2000 = 661.5, which rounds to the nearest 20 as 660.
                tones += (tones.Length > 0 ? "," : "") + Math.Round(changes / 2.0 * 22050 / tone.Length / 20) * 20;
            }
            return tones;
        }

        // The icon and text of the newest tray balloon, which Mono shows as a form.
        private static string Balloon() {
            // Treats the last matching form in OpenForms as the newest; gives null when no balloon
            // is open.
            Form balloon = Application.OpenForms.Cast<Form>().LastOrDefault(open => open.GetType().Name == "BalloonWindow");
            return balloon == null ? null : Get<ToolTipIcon>(balloon, "icon") + ": " + Get<string>(balloon, "text");
        }

        // Runs Program.Main; once a monitor runs, look sees it and the tray's exit ends it. Returns whether one ran.
        private static bool RunMain(Action<MonitorForm> look, params string[] args) {
            bool ran = false;
            // Main blocks this thread, so this timer ticks from inside Main's own message loop.
            Timer timer = new Timer { Interval = 1000 };
            timer.Tick += delegate {
                MonitorForm running = Application.OpenForms.OfType<MonitorForm>().FirstOrDefault();
                // If Main returns without a form, as a second instance or /testsound does, the
                // timer never gets past this check and ran stays false.
                if (running == null) return;
                timer.Stop();
                ran = true;
                look(running);
                // Stopped so that no status tick runs between look and the exit.
                Get<Timer>(running, "timer").Stop();
                Menu(running, "Thoat");
            };
            timer.Start();
            try {
                // Main is non-public and takes the string array. An exception thrown inside it
                // arrives wrapped in a TargetInvocationException.
                typeof(MonitorForm).Assembly.GetType("LBP1210StatusMonitor.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            } finally { timer.Dispose(); }
            // Mono keeps a named mutex that is disposed while owned, so a later Main in this process
            // would see a second instance: the program's mutex is released here.
            if (ran) using (Mutex held = Mutex.OpenExisting(SingleInstance)) held.ReleaseMutex();
            return ran;
        }

        [Fact]
        public void PlainStartShowsTheWindowAndTheTrayIcon() {
            string seen = null;
            // Joins the text of each top-level control in order, followed by window visibility,
            // tray visibility and progress style.
            Assert.True(RunMain(running => seen = string.Join("|", running.Controls.Cast<Control>().Select(control => control.Text))
                + "|" + running.Visible + "|" + Get<NotifyIcon>(running, "tray").Visible + "|" + Get<ProgressBar>(running, "progress").Style));
            Assert.Equal("Canon LBP-1210||Tai lieu: dang cho lenh in|Trang thai: San sang|Trang: 0||Tam dung|Huy lenh in|Reset may in|True|True|Marquee", seen);
        }

        [Fact]
        public void StartupLaunchRunsHiddenInTheTray() {
            string seen = null;
            // With /startup the form stays hidden and only the tray icon shows.
            Assert.True(RunMain(running => seen = running.Visible + "|" + Get<NotifyIcon>(running, "tray").Visible, "/startup"));
            Assert.Equal("False|True", seen);
        }

        [Fact]
        public void SecondInstanceExitsAtOnce() {
            bool created;
            // Owning the mutex first makes this test the running instance, so Main has to return
            // without showing a form.
            using (Mutex held = new Mutex(true, SingleInstance, out created)) {
                Assert.True(created);
                Assert.False(RunMain(delegate { }));
                held.ReleaseMutex();
            }
        }

        [Fact]
        public void TestSoundPlaysTheCompletionTonesAndReturns() {
            // /testsound plays its tones and returns without a form, so RunMain gives false.
            Assert.False(RunMain(delegate { }, "/testsound"));
            short[] samples = Played();
            Assert.Equal("660,880,1040", Tones(samples));
            // Checks the volume: the peak must lie between 6000 and 6500 out of 32767.
            Assert.InRange(samples.Max(), 6000, 6500);
        }

        [Fact]
        public void LiveStatusShowsStateAndPageAndFallsBackToIdle() {
            Open(true);
            // While printing, the message field is shown as the state text.
            Write(StatusFile, "state=printing\nmessage=Dang in\npage=2\n");
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: Dang in"));
            Assert.Equal("Trang: 2", Text("pageLabel"));
            Assert.Equal(ProgressBarStyle.Marquee, Get<ProgressBar>(form, "progress").Style);

            // The line without '=' and the non-numeric page must not break parsing: the page falls
            // back to 0 and paused shows its own text.
            Write(StatusFile, "state=paused\nno separator\npage=two\n");
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: Da tam dung"));
            Assert.Equal("Trang: 0", Text("pageLabel"));

            Write(StatusFile, "state=printing\npage=4\n");
            Assert.True(Pump(() => Text("pageLabel") == "Trang: 4"));
            // Deleting the file falls back to the idle state: "San sang" and page 0.
            File.Delete(StatusFile);
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: San sang"));
            Assert.Equal("Trang: 0", Text("pageLabel"));
        }

        [Fact]
        public void StateChangesPlayTonesShowTheWindowAndHideAfterCompletion() {
            Open(false);
            Assert.False(form.Visible);
            Write(StatusFile, "state=printing\n");
            // Entering printing shows the hidden window and plays 660 then 880.
            Assert.True(Pump(() => form.Visible));
            Assert.Equal("660,880", Tones(Played()));

            // Hidden again so that the jam has to show the window anew.
            form.Hide();
            Write(StatusFile, "state=paper_jam\n");
            Assert.True(Pump(() => form.Visible));
            Assert.Equal("880,440", Tones(Played()));
            Assert.Equal("Warning: Ket giay - hay lay giay ket ra", Balloon());

            Write(StatusFile, "state=completed\n");
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Pump(() => Balloon() == "Info: Da in xong."));
            // After completed the window hides by itself; the check below requires this to happen
            // between 3 and 5 seconds after the write.
            Assert.True(Pump(() => !form.Visible, 6000));
            Assert.InRange(watch.ElapsedMilliseconds, 3000, 5000);
            Assert.Equal("660,880,1040", Tones(Played()));
        }

        [Fact]
        public void SpoolerJobOfTheWatchedPrinterGivesDocumentAndTotal() {
            Open(true);
            // The stub lists this other printer's job too, so the monitor has to pick the job by
            // printer name.
            Write("spool/Other Printer/3", "Document=other.pdf\nTotalPages=9\n");
            Write(JobFile, "Document=report.pdf\nTotalPages=4\n");
            Write(StatusFile, "state=printing\npage=3\n");
            Assert.True(Pump(() => Text("documentLabel") == "Tai lieu: report.pdf", 5000));
            // With TotalPages known, the page shows as "3 / 4" and the bar turns continuous with
            // value 3.
            Assert.True(Pump(() => Text("pageLabel") == "Trang: 3 / 4"));
            ProgressBar progress = Get<ProgressBar>(form, "progress");
            Assert.Equal(ProgressBarStyle.Continuous, progress.Style);
            Assert.Equal(3, progress.Value);

            // Once the job is gone, the labels and the bar return to their count-only forms.
            File.Delete(JobFile);
            Assert.True(Pump(() => Text("documentLabel") == "Tai lieu: dang cho lenh in", 5000));
            Assert.True(Pump(() => Text("pageLabel") == "Trang: 3"));
            Assert.Equal(ProgressBarStyle.Marquee, progress.Style);
        }

        [Fact]
        public void CancelAsksThenWritesTheFlagAndDeletesTheJob() {
            Open(true);
            Write(JobFile, "Document=report.pdf\nTotalPages=4\n");
            Assert.True(Pump(() => Text("documentLabel") == "Tai lieu: report.pdf", 5000));
            Button cancel = Get<Button>(form, "cancelButton");

            Answer("No");
            cancel.PerformClick();
            // Answering No leaves both the flag and the job untouched.
            Assert.False(File.Exists(Path.Combine(DataFolder, "cancel.flag")));
            Assert.True(File.Exists(JobFile));

            Answer("Yes");
            cancel.PerformClick();
            // Answering Yes writes cancel.flag and deletes the spool job file.
            Assert.True(File.Exists(Path.Combine(DataFolder, "cancel.flag")));
            Assert.False(File.Exists(JobFile));
        }

        [Fact]
        public void PauseButtonTogglesTheFlagAndItsText() {
            Open(true);
            Button pause = Get<Button>(form, "pauseButton");
            pause.PerformClick();
            // The flag exists as soon as the click returns; only the button text needs pumping.
            Assert.True(File.Exists(Path.Combine(DataFolder, "pause.flag")));
            Assert.True(Pump(() => pause.Text == "Tiep tuc"));

            pause.PerformClick();
            Assert.False(File.Exists(Path.Combine(DataFolder, "pause.flag")));
            Assert.True(Pump(() => pause.Text == "Tam dung"));
        }

        [Fact]
        public void ResetButtonWritesTheFlag() {
            Open(true);
            Get<Button>(form, "resetButton").PerformClick();
            Assert.True(File.Exists(Path.Combine(DataFolder, "reset.flag")));
        }

        [Fact]
        public void TrayMenuOpensPlaysAndExitsWhileClosingOnlyHides() {
            Open(false);
            Menu(form, "Mo cua so");
            Assert.True(form.Visible);
            // Closing only hides the form: it stays undisposed.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            NotifyIcon tray = Get<NotifyIcon>(form, "tray");
            // Raises the tray's double-click directly through NotifyIcon's protected
            // OnDoubleClick.
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
            Assert.True(form.Visible);

            Menu(form, "Thu am thanh");
            Assert.Equal("660,880,1040", Tones(Played()));

            // Exiting disposes the form and hides the tray icon.
            Menu(form, "Thoat");
            Assert.True(form.IsDisposed);
            Assert.False(tray.Visible);
        }

        [Fact]
        public void UnwritableFlagShowsAMessageAndTheMonitorGoesOn() {
            Open(true);
            // A file at the data folder's path makes writing any flag fail.
            File.WriteAllText(DataFolder, "a file where the data folder belongs");
            Answer("OK");
            Get<Button>(form, "resetButton").PerformClick();
            Assert.StartsWith("Khong gui duoc lenh: ", answered);
            Assert.True(form.Visible);
            // The failure has to end in the message box, with the timer still running.
            Assert.True(Get<Timer>(form, "timer").Enabled);
        }
    }
}
