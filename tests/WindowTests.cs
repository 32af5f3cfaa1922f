// The main window joined to the stand-in server: server state, patching with its progress, the
// audio repair, the full check, registration, starting the game and the crash-support watch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace ZentaLix.Tests {
public class WindowTests {
    /// <summary>
    /// Same form as the hashes in the manifest: 64 lowercase hex digits without dashes.
    /// </summary>
    static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// An expiry one day ahead, in round-trip format.
    /// </summary>
    static string Expiry() { return DateTime.UtcNow.AddDays(1).ToString("o"); }
    /// <summary>
    /// All three values are read on the Ui thread; check is enabled again only at the end of
    /// RunPatch.
    /// </summary>
    static void WaitForPatch(MainForm form) { Ui.WaitFor(() => Ui.Get(() => form.progress.Value == 100 && form.server.Text == "Sunucu açık" && form.check.Enabled), 60, "the patch on opening"); }

    [Fact]
    public void OpensPatchesWithProgressRepairsAudioAndTheFullCheckReplacesAVouchedFile() {
        using (var env = new Installation()) {
            byte[] map = Encoding.UTF8.GetBytes("map"), library = new byte[128];
            library[0] = 0x4d; library[1] = 0x5a; library[0x3c] = 64; library[64] = 0x50; library[65] = 0x45; library[68] = 0x4c; library[69] = 0x01;
            // Served under data/client-world but expected below at client/world, so that served
            // prefix is mapped onto the client's world folder.
            env.Serve("data/client-world/GameMap/a.gmt", map);
            env.Serve(AudioRepair.PackagePath, library);
            // The request names this installation's id, the served package as source, OpenAL32.dll
            // as target and the library's hash; the test expects the library copied to
            // client/OpenAL32.dll.
            env.Serve("data/crash-support-request.json", Encoding.UTF8.GetBytes("{\"expires_at\":\"" + Expiry() + "\",\"audio\":{\"client_ids\":[\"" + env.Id + "\"],\"source\":\"" + AudioRepair.PackagePath + "\",\"target\":\"OpenAL32.dll\",\"sha256\":\"" + Sha(library) + "\"}}"));
            MainForm form = env.Open();
            WaitForPatch(form);
            string installed = Path.Combine(env.Client, "world", "GameMap", "a.gmt");
            Assert.Equal("map", File.ReadAllText(installed));
            Assert.Equal(library, File.ReadAllBytes(Path.Combine(env.Client, "OpenAL32.dll")));
            // A same-size change that the cache still vouches for is found only by the full check.
            File.WriteAllText(installed, "MAP");
            var cache = new PatchVerificationCache(env.Config);
            // The original hash is remembered against the altered file's current size and time, so
            // the cache vouches for "MAP".
            cache.Remember(installed, new FileInfo(installed), Sha(map)); cache.Save(new HashSet<string> { installed });
            // The check button runs RunPatch with full verification.
            Ui.Get(() => { form.check.PerformClick(); return 0; });
            Ui.WaitFor(() => File.ReadAllText(installed) == "map", 60, "the full check to restore the file");
        }
    }
    [Fact]
    public void ShowsServerDownAndThePatchFailureAndStaysUsable() {
        using (var env = new Installation(false)) {
            MainForm form = env.Open();
            // A message that does not start with "Güncelleme" is taken as the failure text; the
            // enabled check button shows the window stayed usable.
            Ui.WaitFor(() => Ui.Get(() => form.server.Text == "Sunucu kapalı" && form.check.Enabled && form.message.Text != "" && !form.message.Text.StartsWith("Güncelleme")), 60, "the failed patch");
        }
    }
    [Fact]
    public void RegistersANewAccountAndShowsTheRefusalsOfATakenAndAnEmptyName() {
        using (var env = new Installation()) {
            MainForm form = env.Open();
            WaitForPatch(form);
            // The dialog is shown with the main window as owner, so it is the single owned form.
            RegisterForm dialog = Ui.Get(() => { form.register.PerformClick(); return (RegisterForm)form.OwnedForms.Single(); });
            Func<string, string> send = name => {
                // The message is cleared first so the wait below can tell a new reply from the
                // previous one.
                Ui.Get(() => { dialog.message.Text = ""; dialog.user.Text = name; dialog.password.Text = dialog.confirm.Text = "secret1"; dialog.send.PerformClick(); return 0; });
                // The send button is enabled again only after the reply or error has been shown.
                Ui.WaitFor(() => Ui.Get(() => dialog.message.Text != "" && dialog.send.Enabled), 30, "the registration reply");
                return Ui.Get(() => dialog.message.Text);
            };
            Assert.Equal("Hesap oluşturuldu: player_one", send("player_one"));
            // The second try with the same name gets StubServer's 409 refusal text.
            Assert.Equal("Bu kullanıcı adı zaten kullanılıyor.", send("player_one"));
            // An empty name is expected to show exactly what ValidateRegistration returns for the
            // same input.
            Assert.Equal(Services.ValidateRegistration("", "secret1", "secret1", ""), send(""));
        }
    }
    [Fact]
    public void StartsTheGameAndWatchesItOnlyWhenTheSupportRequestNamesThisInstallation() {
        // The working folder is changed below and restored in the finally block.
        string folder = Environment.CurrentDirectory;
        using (var env = new Installation()) {
            try {
                Directory.SetCurrentDirectory(env.BaseDir);
                File.WriteAllText("d3d9.dll", ""); File.WriteAllText(Path.Combine(env.Client, "d3dx9_25.dll"), "");
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(WindowTests).Assembly.Location), "Hero.exe"), Path.Combine(env.Client, "Hero.exe"));
                Environment.SetEnvironmentVariable("HERO_SECONDS", "8");
                string request = Path.Combine(env.Client, "data", "crash-support-request.json"), run = Path.Combine(env.Client, "hero-run.txt");
                Func<string, string> requestFor = id => "{\"client_ids\":[\"" + id + "\"],\"expires_at\":\"" + Expiry() + "\",\"endpoint\":\"http://127.0.0.1:" + env.Port + "/launcher/diagnostics\"}";
                MainForm form = env.Open();
                WaitForPatch(form);
                // The first request names another installation, so this start must post no report.
                Installation.Write(request, requestFor(Guid.NewGuid().ToString("D")));
                Ui.Get(() => { form.start.PerformClick(); return 0; });
                Ui.WaitFor(() => File.Exists(run) && File.ReadAllText(run).Contains("connected="), 30, "the game to start");
                string[] lines = File.ReadAllLines(run);
                // The game's run file must show the manifest's address and game port and a
                // successful connection to LoginServer.
                Assert.Contains("arg=!TianDiHuangLauncher~#", lines); Assert.Contains("IP_0=127.0.0.1", lines); Assert.Contains("Port_0=" + env.GamePort, lines); Assert.Contains("connected=yes", lines);
                Ui.WaitFor(() => Process.GetProcessesByName("Hero").Length == 0, 30, "the game to end");
                // Six seconds exceed one five-second watch interval, so a watched game would have
                // had its exit report posted by now.
                System.Threading.Thread.Sleep(6000);
                Assert.False(Directory.Exists(env.Reports) && Directory.GetFiles(env.Reports).Length > 0, "a report was posted for another installation");
                // Mono's local event log keeps an entry a file: an old 1000 crash entry, then a recent 1001 hang entry.
                string events = Path.Combine(env.Root, "events"), first = Path.Combine(events, "Application", "1.log");
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
                using (var log = new EventLog("Application", ".", "Hero")) { log.WriteEntry("Hero.exe crashed", EventLogEntryType.Error, 1000); log.WriteEntry("Hero.exe hung", EventLogEntryType.Error, 1001); }
                // The first entry's time is set three hours back; the test expects only the recent
                // 1001 entry in the report, not the 1000 one.
                File.WriteAllText(first, Regex.Replace(File.ReadAllText(first), @"TimeGenerated: \d+", "TimeGenerated: " + DateTime.Now.AddHours(-3).ToString("yyyyMMddHHmmssfff")));
                // The request now names this installation, so the second start is watched.
                File.Delete(run); File.WriteAllText(request, requestFor(env.Id));
                Ui.Get(() => { form.start.PerformClick(); return 0; });
                Ui.WaitFor(() => File.Exists(run) && File.ReadAllText(run).Contains("connected="), 30, "the game to start again");
                // The pid written by the game is matched against the MEMORY section of the report
                // below.
                string pid = File.ReadAllLines(run).Single(line => line.StartsWith("pid=")).Substring(4);
                // The report arrives on the first watch tick that finds no game process left, as
                // game_exit.
                Ui.WaitFor(() => Directory.GetFiles(env.Reports).Length > 0, 40, "the game's exit report");
                var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Directory.GetFiles(env.Reports).Single()));
                var samples = ((ArrayList)report["samples"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(env.Id, report["client_id"]);
                // The first sample carries the exit codes of the watched processes, here the
                // single code 42.
                Assert.Equal("42", samples[0]["game_exit_codes"]);
                // Each crash_context loses "JANGAN_SUPPORT " and the word after it, up to the next
                // space; for "JANGAN_SUPPORT x reason=game_exit" the rest "reason=game_exit" is
                // kept, and all are joined.
                string text = string.Concat(samples.Select(sample => ((string)sample["crash_context"]).Substring(((string)sample["crash_context"]).IndexOf(' ', "JANGAN_SUPPORT ".Length) + 1)));
                Assert.Contains("reason=game_exit", text);
                Assert.Matches("MEMORY\n(.*\n)*.* pid=" + pid + " ", text);
                Assert.Contains(" id=1001 Hero.exe hung", text); Assert.DoesNotContain("id=1000", text);
            } finally { Directory.SetCurrentDirectory(folder); Environment.SetEnvironmentVariable("HERO_SECONDS", null); Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null); }
        }
    }
}
}
