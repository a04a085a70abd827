/*
 * These tests drive the update progress window in process, and also as a separate helper program.
 * Each test gets a fresh temp folder for the progress, ready and receipt files. A test builds the
 * form with Show, writes JSON files into that folder, then pumps the message loop until the form
 * reacts or the wait runs out. The form must write its nonce to the ready file and mirror stage
 * and percent from the progress file. It must also show a delay notice, then a timeout state with
 * buttons, and close only on a fully matching receipt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms are driven from one thread, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateHelperTests {
    /// <summary>
    /// Every form is built expecting this version, and a receipt closes the window only when both
    /// of its versions equal it.
    /// </summary>
    private const string Matching = "1.2.3";

    [Fact]
    public void StartNeedsProgressVersionAndNonceAndFallsBackToDefaultTimeout() {
        string dir = NewFolder();
        // A missing nonce, or a version flag with no value, must still end with exit code 0 and
        // never write the ready file.
        Assert.True(ExitsCleanly(Start(dir, "--version 1.2.3")));
        Assert.True(ExitsCleanly(Start(dir, "--nonce n-1 --version")));
        Assert.False(File.Exists(Ready(dir)));
        // A timeout of 0 would time out at the first tick, after which a receipt no longer closes the window.
        Process helper = Start(dir, "--version 1.2.3 --nonce n-1 --timeout-after-ms 0");
        Assert.True(Pump(10000, () => File.Exists(Ready(dir))));
        // This pause lets many ticks pass, so the later close proves that the zero timeout was
        // replaced by the default.
        Thread.Sleep(1000);
        WriteReceipt(dir, Matching, Matching, "n-1");
        Assert.True(ExitsCleanly(helper));
    }

    [Fact]
    public void ReadySignalReplacesOldFileWithEscapedNonce() {
        string dir = NewFolder();
        File.WriteAllText(Ready(dir), "{\"nonce\":\"old\"}");
        using (Form form = Show(dir, "a\"b\\c", 60000, 60000, null)) {
            // The wait ends once the old content is gone. Then the nonce a"b\c must appear with
            // its quote and backslash escaped.
            Assert.True(Pump(3000, () => !File.ReadAllText(Ready(dir)).Contains("old")));
            Assert.Equal("{\"nonce\":\"a\\\"b\\\\c\"}", File.ReadAllText(Ready(dir)));
        }
    }

    [Fact]
    public void ProgressFileDrivesLabelAndBar() {
        string dir = NewFolder();
        using (Form form = Show(dir, "n-1", 60000, 60000, null)) {
            File.WriteAllText(Progress(dir), "{\"stage\":\"unpacking\",\"percent\":150}");
            // A percent of 150 shows as 100 on the bar.
            Assert.True(Pump(3000, () => Bar(form).Value == 100));
            Assert.Equal("正在准备更新…", form.Controls[1].Text);
            // Spaces around the colons must still parse.
            File.WriteAllText(Progress(dir), "{\"stage\":\"installing\", \"percent\": 40}");
            Assert.True(Pump(3000, () => Bar(form).Value == 40));
            Assert.Equal("正在安装更新…", form.Controls[1].Text);
            // Once the file is deleted, the last stage and percent stay on screen.
            File.Delete(Progress(dir));
            Pump(1000);
            Assert.Equal(40, Bar(form).Value);
            Assert.Equal("正在安装更新…", form.Controls[1].Text);
        }
    }

    [Fact]
    public void OnlyMatchingReceiptClosesWindow() {
        string dir = NewFolder();
        using (Form form = Show(dir, "n-1", 60000, 60000, null)) {
            // Each receipt differs from a matching one in a single way: both versions old, actual
            // version different, or wrong nonce.
            foreach (string[] receipt in new[] { new[] { "1.2.2", "1.2.2", "n-1" }, new[] { Matching, "1x2x3", "n-1" }, new[] { Matching, Matching, "n-0" } }) {
                WriteReceipt(dir, receipt[0], receipt[1], receipt[2]);
                Pump(1000);
                Assert.False(form.IsDisposed);
            }
            WriteReceipt(dir, Matching, Matching, "n-1");
            Assert.True(Pump(3000, () => form.IsDisposed));
        }
    }

    [Fact]
    public void DelayNoticeShowsPastDelayedAfterMs() {
        using (Form form = Show(NewFolder(), "n-1", 300, 60000, null)) {
            Assert.True(Pump(3000, () => form.Controls[1].Text == "更新耗时较长，OneWork 将在完成后自动启动。"));
        }
    }

    [Fact]
    public void TimeoutOffersCloseAndManualInstaller() {
        string dir = NewFolder();
        string opened = Path.Combine(dir, "opened");
        string installer = Path.Combine(dir, "installer.sh");
        File.WriteAllText(installer, "#!/bin/sh\ntouch '" + opened + "'\n");
        // The script is made executable so that opening it creates the marker file.
        Process.Start("chmod", "+x " + installer).WaitForExit();
        using (Form form = Show(dir, "n-1", 100, 300, installer)) {
            Assert.True(Pump(3000, () => form.Controls[1].Text == "未能在预期时间内确认新版 OneWork 已启动。"));
            // At timeout the bar is left at 95.
            Assert.Equal(95, Bar(form).Value);
            // After timeout, even a matching receipt no longer closes the window.
            WriteReceipt(dir, Matching, Matching, "n-1");
            Pump(1000);
            Assert.False(form.IsDisposed);
            form.Controls.OfType<Button>().Single(button => button.Text == "打开完整安装包").PerformClick();
            Assert.True(Pump(5000, () => File.Exists(opened)));
            form.Controls.OfType<Button>().Single(button => button.Text == "关闭").PerformClick();
            Assert.True(Pump(3000, () => form.IsDisposed));
        }
        // With an empty installer URL, only the close button is offered.
        using (Form form = Show(NewFolder(), "n-1", 100, 300, "")) {
            Assert.True(Pump(3000, () => form.Controls.OfType<Button>().Any()));
            Assert.Equal(new[] { "关闭" }, form.Controls.OfType<Button>().Select(button => button.Text));
        }
    }

    private static string NewFolder() {
        // The "N" format gives 32 hex digits without hyphens, so each test gets its own empty
        // folder.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    private static string Progress(string dir) { return Path.Combine(dir, "progress.json"); }

    private static string Ready(string dir) { return Path.Combine(dir, "update-helper-ready-current.json"); }

    private static void WriteReceipt(string dir, string expectedVersion, string actualVersion, string nonce) {
        File.WriteAllText(Path.Combine(dir, "update-helper-receipt-current.json"),
            "{\"expectedVersion\":\"" + expectedVersion + "\",\"actualVersion\":\"" + actualVersion + "\",\"nonce\":\"" + nonce + "\"}");
    }

    private static ProgressBar Bar(Form form) { return form.Controls.OfType<ProgressBar>().Single(); }

    /// <summary>
    /// The test writes the ready and receipt files into the same folder as this progress path.
    /// </summary>
    private static Form Show(string dir, string nonce, int delayedAfterMs, int timeoutAfterMs, string manualInstallerUrl) {
        Form form = new UpdateProgressForm(Progress(dir), Matching, nonce, delayedAfterMs, timeoutAfterMs, manualInstallerUrl);
        form.Show();
        return form;
    }

    // The built program, run with mono as the main app starts it.
    private static Process Start(string dir, string args) {
        // The assembly and progress paths are quoted so that spaces in them survive argument
        // splitting.
        return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(UpdateProgressForm).Assembly.Location + "\" --progress \"" + Progress(dir) + "\" " + args) { UseShellExecute = false });
    }

    private static bool ExitsCleanly(Process helper) {
        // A helper still running after 10 seconds is killed so that it cannot outlive the test,
        // and counts as a failure.
        if (helper.WaitForExit(10000)) return helper.ExitCode == 0;
        helper.Kill();
        return false;
    }

    // Runs the message loop until the condition holds or the time is up.
    private static bool Pump(int ms, Func<bool> until = null) {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        // With no condition, the loop runs for the full time and the method returns true.
        while (DateTime.UtcNow < end && (until == null || !until())) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // The condition is checked again after the deadline, so a state reached during the last
        // sleep still counts.
        return until == null || until();
    }
}
