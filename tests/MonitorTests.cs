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
        private const string DataFolder = @"C:\ProgramData\LBP1210";
        private static readonly string StatusFile = Path.Combine(DataFolder, "status.ini");
        private const string JobFile = "spool/Canon LBP-1210/7";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private MonitorForm form;
        private string answered;

        public MonitorTests() {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose() {
            if (form != null) {
                Get<Timer>(form, "timer").Stop();
                Get<NotifyIcon>(form, "tray").Visible = false;
                form.Dispose();
            }
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
        }

        private MonitorForm Open(bool showInitially) {
            form = new MonitorForm(showInitially);
            form.Show();
            Pump(() => false, 300);
            return form;
        }

        private static T Get<T>(object owner, string field) {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private string Text(string label) { return Get<Control>(form, label).Text; }

        private static bool Pump(Func<bool> done, int milliseconds = 3000) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        private static void Write(string file, string lines) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, lines);
        }

        // Answers the next message box with the named button and keeps its text.
        private void Answer(string button) {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                timer.Dispose();
                answered = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Controls.OfType<Button>().First(choice => choice.Text == button).PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void LiveStatusShowsStateAndPageAndFallsBackToIdle() {
            Open(true);
            Write(StatusFile, "state=printing\nmessage=Dang in\npage=2\n");
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: Dang in"));
            Assert.Equal("Trang: 2", Text("pageLabel"));
            Assert.Equal(ProgressBarStyle.Marquee, Get<ProgressBar>(form, "progress").Style);

            Write(StatusFile, "state=paused\nno separator\npage=two\n");
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: Da tam dung"));
            Assert.Equal("Trang: 0", Text("pageLabel"));

            Write(StatusFile, "state=printing\npage=4\n");
            Assert.True(Pump(() => Text("pageLabel") == "Trang: 4"));
            File.Delete(StatusFile);
            Assert.True(Pump(() => Text("stateLabel") == "Trang thai: San sang"));
            Assert.Equal("Trang: 0", Text("pageLabel"));
        }

        [Fact]
        public void SpoolerJobOfTheWatchedPrinterGivesDocumentAndTotal() {
            Open(true);
            Write("spool/Other Printer/3", "Document=other.pdf\nTotalPages=9\n");
            Write(JobFile, "Document=report.pdf\nTotalPages=4\n");
            Write(StatusFile, "state=printing\npage=3\n");
            Assert.True(Pump(() => Text("documentLabel") == "Tai lieu: report.pdf", 5000));
            Assert.True(Pump(() => Text("pageLabel") == "Trang: 3 / 4"));
            ProgressBar progress = Get<ProgressBar>(form, "progress");
            Assert.Equal(ProgressBarStyle.Continuous, progress.Style);
            Assert.Equal(3, progress.Value);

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
            Assert.False(File.Exists(Path.Combine(DataFolder, "cancel.flag")));
            Assert.True(File.Exists(JobFile));

            Answer("Yes");
            cancel.PerformClick();
            Assert.True(File.Exists(Path.Combine(DataFolder, "cancel.flag")));
            Assert.False(File.Exists(JobFile));
        }
    }
}
