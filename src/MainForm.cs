/*
 * The launcher's main window. When it opens it shows whether the server is up and patches the
 * client; a patch that changed the launcher itself is handed to the updater and the window
 * closes, otherwise the audio repair runs. Its buttons run a full file check, start the game and
 * open the registration dialog. A started game is watched for crash support until its processes
 * end. Every error is shown in the message line and the window stays usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZentaLix {
public sealed class MainForm : Form {
    private readonly LauncherConfig cfg;
    private readonly Services services;
    internal readonly Label server = new Label { Left = 12, Top = 12, Width = 460, Text = "Sunucu durumu kontrol ediliyor…" };
    internal readonly Label message = new Label { Left = 12, Top = 40, Width = 460, Height = 32 };
    internal readonly ProgressBar progress = new ProgressBar { Left = 12, Top = 76, Width = 460, Maximum = 100 };
    internal readonly Label detail = new Label { Left = 12, Top = 106, Width = 460 };
    internal readonly Button check = new Button { Left = 12, Top = 136, Width = 150, Text = "Dosyaları Kontrol Et" };
    internal readonly Button start = new Button { Left = 167, Top = 136, Width = 150, Text = "Oyunu Başlat" };
    internal readonly Button register = new Button { Left = 322, Top = 136, Width = 150, Text = "Kayıt Ol" };
    /// <summary>
    /// Five seconds apart, so each tick's report clears CrashSupport's 5-second throttle.
    /// </summary>
    private readonly System.Windows.Forms.Timer watchTimer = new System.Windows.Forms.Timer { Interval = 5000 };
    private CrashSupport watch;
    /// <summary>
    /// Every game process seen since the game started, kept so their exit codes can be read.
    /// </summary>
    private readonly Dictionary<int, Process> watched = new Dictionary<int, Process>();
    public MainForm(LauncherConfig config) {
        cfg = config; services = new Services(cfg);
        Text = "ZentaLix"; ClientSize = new Size(484, 172); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        Controls.AddRange(new Control[] { server, message, progress, detail, check, start, register });
        check.Click += async delegate { await RunPatch(true); };
        start.Click += async delegate { await StartGame(); };
        register.Click += delegate { new RegisterForm(services).Show(this); };
        watchTimer.Tick += async delegate { await Watch(); };
        Shown += async delegate { server.Text = await services.Health() ? "Sunucu açık" : "Sunucu kapalı"; await RunPatch(false); };
    }
    private void Show(PatchProgress state) { message.Text = state.Message; progress.Value = (int)Math.Max(0, Math.Min(100, state.Percent)); detail.Text = state.Detail ?? ""; }
    internal async Task RunPatch(bool fullVerification) {
        check.Enabled = start.Enabled = false;
        try {
            PatchResult result = await services.Patch(new Progress<PatchProgress>(Show), CancellationToken.None, fullVerification);
            if (result.PlanPath != null) { Services.StartUpdater(result.PlanPath); Close(); return; }
            AudioRepair.Apply(cfg);
        } catch (Exception error) { message.Text = error.Message; }
        check.Enabled = start.Enabled = true;
    }
    internal async Task StartGame() {
        try {
            // EnsureLegacyDirectX may wait for the DirectX installer, so the start leaves the window's thread.
            await Task.Run(() => services.StartGame());
            watch = CrashSupport.Open(cfg, cfg.Get("INSTALLATION_ID", ""), Program.Version);
            if (watch != null) watchTimer.Start();
        } catch (Exception error) { message.Text = error.Message; }
    }
    /// <summary>
    /// Samples the running game, posts a hang check when one is due, and once every game process
    /// has ended posts their exit codes and stops watching. The address is the one StartGame hands
    /// the game.
    /// </summary>
    private async Task Watch() {
        watchTimer.Stop();
        try {
            CrashSupport session = watch;
            IPAddress ip = IPAddress.Parse(cfg.Get("GAME_IP", LauncherConfig.ProductionGameIP)); int port = int.Parse(cfg.Get("GAME_PORT", "15300"), CultureInfo.InvariantCulture);
            int[] pids = services.GameProcesses().Select(process => { int pid = process.Id; if (watched.ContainsKey(pid)) process.Dispose(); else watched[pid] = process; return pid; }).ToArray();
            if (pids.Length > 0) {
                session.Observe(pids);
                if (session.WindowReportDue(pids.Length)) await Task.Run(() => session.Report("hang_check", "", ip, port, pids.Length, States(ip, port)));
                watchTimer.Start(); return;
            }
            string codes = string.Join(",", watched.Values.Select(ExitCode));
            foreach (Process process in watched.Values) process.Dispose();
            watched.Clear(); watch = null;
            await Task.Run(() => session.Report("game_exit", codes, ip, port, 0, States(ip, port)));
        } catch (Exception error) { message.Text = error.Message; }
    }
    /// <summary>
    /// The TCP states of this machine's connections to the game's server, or "None".
    /// </summary>
    private static string States(IPAddress ip, int port) {
        string[] connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Where(c => c.RemoteEndPoint.Address.Equals(ip) && c.RemoteEndPoint.Port == port).Select(c => c.State.ToString()).ToArray();
        return connections.Length == 0 ? "None" : string.Join(",", connections);
    }
    private static string ExitCode(Process process) {
        try { return process.ExitCode.ToString(CultureInfo.InvariantCulture); } catch (InvalidOperationException) { return "unknown"; }
    }
}
}
