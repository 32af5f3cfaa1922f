// Test helpers: a launcher installation in a temporary folder, served by the stand-in server
// in-process, and one window thread on which the tests open and drive the launcher's forms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZentaLix.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaLix.Tests {
/// <summary>
/// Each instance owns a fresh folder under the temp path holding app (BaseDir with ZentaLix.ini and
/// client), served and reports; Dispose closes its forms, kills Hero processes, stops its servers
/// and deletes the folder.
/// </summary>
sealed class Installation : IDisposable {
    public readonly string Root, BaseDir, Served, Reports, Client, Id = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Each port is one the system handed out a moment before in FreePort and then released.
    /// </summary>
    public readonly int Port = FreePort(), GamePort = FreePort();
    public readonly LauncherConfig Config;
    readonly StubServer server; readonly LoginServer login;
    readonly List<Form> forms = new List<Form>();
    /// <summary>
    /// With serverUp false neither server is started, so PATCH_URL names a port nothing from this
    /// class listens on.
    /// </summary>
    public Installation(bool serverUp = true) {
        Root = Path.Combine(Path.GetTempPath(), "zentalix-" + Guid.NewGuid().ToString("N"));
        BaseDir = Path.Combine(Root, "app"); Served = Path.Combine(Root, "served"); Reports = Path.Combine(Root, "reports"); Client = Path.Combine(BaseDir, "client");
        Directory.CreateDirectory(Served); Directory.CreateDirectory(Client);
        if (serverUp) { server = new StubServer(Port, Served, Reports, GamePort); login = new LoginServer(GamePort); }
        // The ini must exist before LauncherConfig reads it below; it fixes the installation id to
        // Id so tests can compare reports and config against it.
        File.WriteAllLines(Path.Combine(BaseDir, "ZentaLix.ini"), new[] { "PATCH_URL=http://127.0.0.1:" + Port, "CLIENT_ROOT=client", "INSTALLATION_ID=" + Id });
        Config = new LauncherConfig(BaseDir);
    }
    public static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    public static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
    public void Serve(string path, byte[] data) { string file = Path.Combine(Served, path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, data); }
    /// <summary>
    /// Forms are built and shown on the Ui thread and remembered so that Dispose can close them.
    /// </summary>
    public MainForm Open() { return Ui.Get(() => { var form = new MainForm(Config); forms.Add(form); form.Show(); return form; }); }
    public void Dispose() {
        // Closing runs on the Ui thread too, since the forms belong to it; forms already disposed
        // are skipped.
        Ui.Get(() => { foreach (Form form in forms) if (!form.IsDisposed) form.Close(); return 0; });
        // Every process named Hero is killed, whichever installation started it; one that already
        // ended makes Kill throw, which is ignored.
        foreach (Process hero in Process.GetProcessesByName("Hero")) using (hero) try { hero.Kill(); } catch (Exception) { }
        if (server != null) { server.Dispose(); login.Dispose(); }
        // An IOException, such as from a file still held open, leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
/// <summary>
/// One STA thread with a message loop serves the whole test run; it is started when the class is
/// first used.
/// </summary>
static class Ui {
    static readonly Form host = Start();
    static Form Start() {
        Form created = null; var ready = new ManualResetEvent(false);
        // Reading Handle makes the window handle exist before ready is set, because Invoke in Get
        // needs a handle to post to.
        var thread = new Thread(() => { created = new Form(); created.CreateControl(); IntPtr handle = created.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne();
        return created;
    }
    /// <summary>
    /// The call runs on the host's thread and blocks until it returns, so async handlers started by
    /// PerformClick carry on there while the test thread polls.
    /// </summary>
    public static T Get<T>(Func<T> read) { return (T)host.Invoke(read); }
    public static void WaitFor(Func<bool> condition, int seconds, string what) {
        // Polls every 200 ms and fails with the given text once more than the given seconds have
        // passed; conditions that read controls wrap themselves in Get.
        for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(200)) if (watch.Elapsed.TotalSeconds > seconds) Assert.Fail("timed out waiting for " + what);
    }
}
}
