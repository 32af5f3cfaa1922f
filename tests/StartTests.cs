// The launcher as its users start it: Program.Main gives the installation an id once, and a
// served ZentaLix.exe that differs is installed through the copied updater, which starts the
// launcher again.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZentaLix.Tests {
public class StartTests {
    /// <summary>
    /// Finds processes on Linux by scanning /proc for entries whose command line contains the given
    /// text; entries that vanish or can't be read give 0 and are dropped.
    /// </summary>
    static int[] Launchers(string exe) {
        return Directory.GetDirectories("/proc").Select(dir => { int pid; try { return int.TryParse(Path.GetFileName(dir), out pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(exe) ? pid : 0; } catch (Exception) { return 0; } }).Where(pid => pid != 0).ToArray();
    }
    [Fact]
    public void ApplyUpdateWaitsForALauncherThatIsNotItsChildThenInstallsThePlan() {
        using (var env = new Installation(false)) {
            string target = Installation.Write(Path.Combine(env.BaseDir, "ZentaLix.exe"), "old"), source = Installation.Write(Path.Combine(env.Root, "staged", "ZentaLix.exe"), "new");
            // The shell exits at once and leaves its sleep, which is no child of this process.
            string parent;
            // The shell prints the pid of its background sleep and exits, so the plan's parent
            // runs for about two seconds as an orphan the updater must wait on.
            using (Process shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 > /dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })) parent = shell.StandardOutput.ReadLine();
            // Executable is /bin/true, which exits at once, so the restart after installing leaves
            // nothing running.
            string plan = Installation.Write(Path.Combine(env.Root, "staged", "update-plan.json"), "{\"Parent\":" + parent + ",\"Executable\":\"/bin/true\",\"Root\":\"" + env.BaseDir + "\",\"Files\":[{\"Source\":\"" + source + "\",\"Target\":\"" + target + "\"}]}");
            // Two arguments beginning with --apply-update make Main run only ApplyUpdate and
            // return, without opening a window.
            Program.Main(new[] { "--apply-update", plan });
            Assert.Equal("new", File.ReadAllText(target));
            // The replaced file is expected to be kept beside the target with the suffix
            // .launcher.bak.
            Assert.Equal("old", File.ReadAllText(target + ".launcher.bak"));
        }
    }
    [Fact]
    public void UpdatesItsOwnExecutableThroughTheUpdaterAndStartsAgainKeepingItsId() {
        using (var env = new Installation()) {
            // The built launcher is copied into BaseDir so that its own folder holds the ini and
            // the client.
            string built = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "ZentaLix.exe"), exe = Path.Combine(env.BaseDir, "ZentaLix.exe"), ini = Path.Combine(env.BaseDir, "ZentaLix.ini");
            File.Copy(built, exe);
            // Sixteen zero bytes appended change both size and hash, so the patch sees a served
            // ZentaLix.exe that differs from the running one.
            byte[] changed = File.ReadAllBytes(built).Concat(new byte[16]).ToArray();
            env.Serve("ZentaLix.exe", changed);
            // The ini is rewritten without INSTALLATION_ID, so the first launcher has to create
            // one.
            File.WriteAllLines(ini, new[] { "PATCH_URL=http://127.0.0.1:" + env.Port, "CLIENT_ROOT=client" });
            try {
                // The first launcher is expected to exit on its own after handing the plan to its
                // updater.
                using (Process first = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = env.BaseDir }))
                    Ui.WaitFor(() => first.HasExited, 60, "the launcher to hand over to its updater");
                Ui.WaitFor(() => File.ReadAllBytes(exe).SequenceEqual(changed), 60, "the updater to install ZentaLix.exe");
                string id = new LauncherConfig(env.BaseDir).Get("INSTALLATION_ID", ""); Guid parsed;
                Assert.True(Guid.TryParse(id, out parsed), "no installation id: " + id);
                // The ini time after the first start is the baseline: a later write shows the
                // restarted launcher has run its patch, which saves the config.
                DateTime installed = File.GetLastWriteTimeUtc(ini);
                Ui.WaitFor(() => Launchers(exe).Length > 0 && File.GetLastWriteTimeUtc(ini) > installed, 60, "the updated launcher to start and patch");
                // The id made by the first launcher must survive the restart, since it parses as a
                // Guid and Main only replaces one that does not.
                Assert.Equal(id, new LauncherConfig(env.BaseDir).Get("INSTALLATION_ID", ""));
            } finally { foreach (int pid in Launchers(env.BaseDir)) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { } }
        }
    }
}
}
