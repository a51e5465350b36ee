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
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private MonitorForm form;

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
    }
}
