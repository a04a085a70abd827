/*
 * Shows a small always-on-top progress window while an update runs elsewhere, and closes it once a
 * receipt file confirms that the expected version started. Main reads named arguments and exits
 * without a window unless a progress path, version and nonce are given. Once shown, the form
 * writes a ready file carrying the nonce, then polls every 400 ms. Each poll reads stage and
 * percent from the progress JSON with regexes and checks the receipt beside it. Past the delay
 * threshold the message changes, and past the timeout, close and manual-installer buttons appear.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        string progressPath = Argument(args, "--progress");
        string version = Argument(args, "--version");
        if (string.IsNullOrWhiteSpace(progressPath) || string.IsNullOrWhiteSpace(version)) return;
        Application.EnableVisualStyles();
        string nonce = Argument(args, "--nonce");
        // Defaults are 90 s and 10 min. Zero, negative or non-numeric values fall back, so
        // "--delayed-after-ms 0" gives 90000.
        int delayedAfterMs = NumberArgument(args, "--delayed-after-ms", 90000);
        int timeoutAfterMs = NumberArgument(args, "--timeout-after-ms", 600000);
        if (string.IsNullOrWhiteSpace(nonce)) return;
        Application.Run(new UpdateProgressForm(progressPath, version, nonce, delayedAfterMs, timeoutAfterMs, Argument(args, "--manual-installer-url")));
    }
    private static int NumberArgument(string[] args, string name, int fallback) {
        int parsed;
        return int.TryParse(Argument(args, name), out parsed) && parsed > 0 ? parsed : fallback;
    }

    /// <summary>
    /// Returns the value after the first exact match of name. An absent name, or one given as the
    /// last argument with nothing after it, yields an empty string.
    /// </summary>
    private static string Argument(string[] args, string name) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == name) return args[i + 1];
        }
        return string.Empty;
    }
}

internal sealed class UpdateProgressForm : Form {
    private readonly string progressPath;
    private readonly string receiptPath;
    private readonly string readyPath;
    private readonly string expectedVersion;
    private readonly string nonce;
    private readonly int delayedAfterMs;
    private readonly int timeoutAfterMs;
    private readonly string manualInstallerUrl;
    private bool timedOut;
    private readonly Label detail = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Timer timer = new Timer();
    private readonly DateTime startedAt = DateTime.UtcNow;

    internal UpdateProgressForm(string progressPath, string version, string nonce, int delayedAfterMs, int timeoutAfterMs, string manualInstallerUrl) {
        this.progressPath = progressPath;
        // The receipt and ready files sit in the progress file's directory under fixed names.
        this.receiptPath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-receipt-current.json");
        this.readyPath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-ready-current.json");
        this.expectedVersion = version;
        this.nonce = nonce;
        this.delayedAfterMs = delayedAfterMs;
        this.timeoutAfterMs = timeoutAfterMs;
        this.manualInstallerUrl = manualInstallerUrl;
        Text = "OneWork 正在更新";
        ClientSize = new Size(440, 184);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box the title bar has no close button, so the window closes only on a
        // matching receipt or through the timeout button.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = false;
        Label title = new Label {
            Text = "正在安装 OneWork 更新",
            Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
            Location = new Point(24, 22),
            AutoSize = true
        };
        detail.Text = "正在准备更新…";
        detail.Location = new Point(24, 57);
        detail.Size = new Size(390, 22);
        progress.Location = new Point(24, 90);
        progress.Size = new Size(390, 18);
        progress.Maximum = 100;
        progress.Value = 5;
        Label note = new Label {
            Text = "安装阶段进度 · 请勿关闭电脑或重复启动 OneWork",
            ForeColor = Color.DimGray,
            Location = new Point(24, 119),
            AutoSize = true
        };
        Controls.AddRange(new Control[] { title, detail, progress, note });
        timer.Interval = 400;
        timer.Tick += Tick;
        // The ready file is written only after the window is visible, so its presence signals that
        // the window is up; polling starts after that.
        Shown += delegate {
            WriteReadySignal();
            timer.Start();
        };
    }

    private void WriteReadySignal() {
        try {
            string temp = readyPath + ".tmp";
            // Backslashes and quotes in the nonce are escaped to keep the JSON valid. Writing a
            // temp file and then moving it means a reader never sees a half-written file. The old
            // file is deleted first because File.Move fails when the target exists, and any error
            // is ignored.
            File.WriteAllText(temp, "{\"nonce\":\"" + nonce.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
            if (File.Exists(readyPath)) File.Delete(readyPath);
            File.Move(temp, readyPath);
        } catch {}
    }

    private void Tick(object sender, EventArgs args) {
        string json;
        // A missing or locked progress file becomes empty text, so neither regex matches and the
        // current display stays.
        try { json = File.ReadAllText(progressPath); } catch { json = string.Empty; }
        Match stage = Regex.Match(json, "\\\"stage\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
        Match percent = Regex.Match(json, "\\\"percent\\\"\\s*:\\s*(\\d+)");
        // Percent is clamped to 0..100, so a reported 140 shows as 100.
        if (percent.Success) progress.Value = Math.Max(0, Math.Min(100, int.Parse(percent.Groups[1].Value)));
        if (stage.Success) detail.Text = Message(stage.Groups[1].Value);
        // The receipt is checked on every tick before the time thresholds, so a late success still
        // closes the window.
        if (ReceiptMatchesExpectedVersion()) {
            timer.Stop();
            Close();
            return;
        }
        double elapsedMs = (DateTime.UtcNow - startedAt).TotalMilliseconds;
        // Between the two thresholds, the delay text overwrites the stage text on every tick.
        if (elapsedMs >= timeoutAfterMs) {
            ShowTimeoutActions();
        } else if (elapsedMs >= delayedAfterMs) {
            detail.Text = "更新耗时较长，OneWork 将在完成后自动启动。";
        }
    }

    private void ShowTimeoutActions() {
        // Guards against adding the buttons twice.
        if (timedOut) return;
        timedOut = true;
        timer.Stop();
        progress.Value = 95;
        detail.Text = "未能在预期时间内确认新版 OneWork 已启动。";
        Button close = new Button {
            Text = "关闭",
            Location = new Point(316, 145),
            Size = new Size(98, 25)
        };
        close.Click += delegate { Close(); };
        Controls.Add(close);
        if (!string.IsNullOrWhiteSpace(manualInstallerUrl)) {
            Button manualInstaller = new Button {
                Text = "打开完整安装包",
                Location = new Point(188, 145),
                Size = new Size(120, 25)
            };
            manualInstaller.Click += delegate {
                try { Process.Start(manualInstallerUrl); } catch {}
            };
            Controls.Add(manualInstaller);
        }
    }

    private bool ReceiptMatchesExpectedVersion() {
        try {
            string json = File.ReadAllText(receiptPath);
            // The receipt must name the expected version as both expectedVersion and actualVersion
            // and carry the same nonce. Escaping makes characters such as dots match literally. A
            // missing or unreadable file counts as no match.
            return Regex.IsMatch(json, "\\\"expectedVersion\\\"\\s*:\\s*\\\"" + Regex.Escape(expectedVersion) + "\\\"") &&
                Regex.IsMatch(json, "\\\"actualVersion\\\"\\s*:\\s*\\\"" + Regex.Escape(expectedVersion) + "\\\"") &&
                Regex.IsMatch(json, "\\\"nonce\\\"\\s*:\\s*\\\"" + Regex.Escape(nonce) + "\\\"");
        } catch { return false; }
    }

    /// <summary>
    /// Any unknown stage shows the preparing text.
    /// </summary>
    private static string Message(string stage) {
        if (stage == "closing_app") return "正在关闭 OneWork…";
        if (stage == "installing") return "正在安装更新…";
        if (stage == "finalizing") return "正在完成更新设置…";
        if (stage == "launching") return "更新完成，正在启动新版 OneWork…";
        return "正在准备更新…";
    }
}
