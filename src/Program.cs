/*
 * Starts the launcher. Run as the copied updater with --apply-update, it only installs the staged
 * plan and restarts the launcher. Otherwise it gives the installation an id once, takes a crash
 * support snapshot off the window's thread when one is requested, and opens the main window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZentaLix {
public static class Program {
    /// <summary>
    /// The launcher's version, the same as in its User-Agent.
    /// </summary>
    public const string Version = "2.0";
    [STAThread]
    public static void Main(string[] args) {
        if (args.Length == 2 && args[0] == "--apply-update") { Services.ApplyUpdate(args[1]); return; }
        // BaseDir is the folder of ZentaLix.exe, so ZentaLix.ini lies beside it and a manifest
        // entry ZentaLix.exe targets the running executable.
        LauncherConfig cfg = new LauncherConfig(Path.GetDirectoryName(typeof(Program).Assembly.Location));
        Guid id;
        if (!Guid.TryParse(cfg.Get("INSTALLATION_ID", ""), out id)) { cfg.Set("INSTALLATION_ID", Guid.NewGuid().ToString("D")); cfg.Save(); }
        // The snapshot blocks for seconds and gets its own config, because the window's patch
        // changes and saves the shared one meanwhile.
        Task.Run(() => CrashSupport.SnapshotIfRequested(new LauncherConfig(cfg.BaseDir), Version));
        Application.EnableVisualStyles();
        Application.Run(new MainForm(cfg));
    }
}
}
