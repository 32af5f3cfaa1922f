/*
 * Handles the launcher's network and install work: a health probe, account registration, patching,
 * and starting the game. Patch fetches the manifest and checks every listed file by size and
 * SHA-256, letting PatchVerificationCache skip rehashing files whose timestamps have not changed.
 * Files that differ are downloaded into a staging folder for this run. If the running launcher
 * executable is not among them, they are installed directly. Otherwise an update plan is written,
 * which StartUpdater hands to a copied executable that runs ApplyUpdate after this process exits.
 * ConfigureTransportSecurity sets process-wide TLS state that every request made by the shared
 * HttpClient depends on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZentaLix {
public sealed class Services : IDisposable {
    /// <summary>
    /// The expected hash of the bundled DirectX web installer, checked by IsExpectedDirectXWebSetup
    /// before that installer is ever run.
    /// </summary>
    public const string DirectXWebSetupSha256 = "2cf71d098c608c56e07f4655855a886c3102553f648df88458df616b26fd612f";
    private readonly LauncherConfig cfg;
    private readonly HttpClient http;
    /// <summary>
    /// Raises the serializer's length limit to 32 MiB of characters so that a large manifest can
    /// still be deserialized.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    public Services(LauncherConfig config) {
        // The certificate callback is installed before the HttpClient exists. It is static on
        // ServicePointManager, so it applies to every web request in the process, not just this
        // instance.
        cfg = config; ConfigureTransportSecurity(cfg);
        // Every request gets 90 seconds. Health also passes its own 6-second token, so the shorter
        // limit wins there.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaLix/2.0");
    }
    public static void ConfigureTransportSecurity(LauncherConfig cfg) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Colons are stripped so a pin written as colon-separated hex pairs compares the same as
        // plain hex.
        string pin = cfg.Get("CERT_PIN", "f8dbe81b528b548969739dd8481c10658ea690e7e81ffb4c1d4fe2a620680588").Replace(":", "");
        // Certificates with a clean chain pass as usual. A failing one is accepted only when all
        // of these hold: the request is an HttpWebRequest, the pin is 64 hex characters, the host
        // equals the manifest or register host, and the SHA-256 of the raw certificate bytes
        // equals the pin.
        ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
            if (errors == SslPolicyErrors.None) return true;
            HttpWebRequest request = sender as HttpWebRequest;
            // A malformed pin makes every certificate that fails chain validation be rejected,
            // instead of being compared.
            if (request == null || certificate == null || !Regex.IsMatch(pin, "^[a-fA-F0-9]{64}$")) return false;
            string host = request.RequestUri.Host;
            if (host != new Uri(cfg.ManifestUrl).Host && host != new Uri(cfg.RegisterUrl).Host) return false;
            // BitConverter yields uppercase pairs joined by dashes. Removing the dashes and
            // comparing case-insensitively lets either case of pin match.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").Equals(pin, StringComparison.OrdinalIgnoreCase);
        };
    }
    public void Dispose() { http.Dispose(); }
    public async Task<bool> Health() {
        // The leading slash in "/launcher/health" replaces the whole path of RegisterUrl, so only
        // its scheme, host and port are kept. Timeouts, network errors and DNS errors all end up
        // as false.
        try { using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6))) { Uri origin = new Uri(cfg.RegisterUrl); using (HttpResponseMessage r = await http.GetAsync(new Uri(origin, "/launcher/health"), timeout.Token)) return r.IsSuccessStatusCode; } }
        catch { return false; }
    }
    /// <summary>
    /// Returns null when the input is valid, otherwise the message for the first rule that fails.
    /// Username comes first, then password, then confirmation, then mail.
    /// </summary>
    public static string ValidateRegistration(string user, string password, string confirm, string mail) {
        if (!Regex.IsMatch(user, "^[A-Za-z0-9_]{4,18}$")) return "Kullanıcı adı 4-18 harf, rakam veya alt çizgi içermeli.";
        int bytes = Encoding.UTF8.GetByteCount(password ?? "");
        // The character class only admits printable ASCII without space, so the byte count equals
        // the character count. For example, "abc d" fails because of the space, and a 33-character
        // password fails on length.
        if (bytes < 5 || bytes > 32 || !Regex.IsMatch(password ?? "", @"^[\x21-\x7e]+$")) return "Şifre UTF-8 olarak 5-32 bayt olmalı.";
        if (password != confirm) return "Şifreler birbiriyle eşleşmiyor.";
        if (mail != "") {
            try { if (new System.Net.Mail.MailAddress(mail).Address != mail) return "E-posta adresi geçersiz."; }
            catch { return "E-posta adresi geçersiz."; }
        }
        return null;
    }
    public async Task Register(string user, string password, string confirm, string mail) {
        string error = ValidateRegistration(user, password, confirm, mail);
        if (error != null) throw new InvalidOperationException(error);
        // The anonymous type's property names become the JSON keys the register endpoint receives.
        string payload = json.Serialize(new { username = user, password = password, mail = mail });
        using (StringContent body = new StringContent(payload, Encoding.UTF8, "application/json"))
        using (HttpResponseMessage response = await http.PostAsync(cfg.RegisterUrl, body)) {
            // The body is read and parsed even on an error status, so that the server's own
            // message can be shown in the exception.
            string text = await response.Content.ReadAsStringAsync(); ApiResult result;
            try { result = json.Deserialize<ApiResult>(text); }
            catch { throw new IOException("Kayıt sunucusundan geçersiz yanıt alındı."); }
            // Any failure surfaces as InvalidOperationException. It carries the server's message
            // when a result parsed, or a generic message when the body was JSON null.
            if (!response.IsSuccessStatusCode || result == null || !result.ok) throw new InvalidOperationException(result == null ? "Kayıt tamamlanamadı." : result.message);
        }
    }
    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex characters, the same form that
    /// PatchVerificationCache stores.
    /// </summary>
    public static string Hash(string path) {
        HashAlgorithm sha;
        // Prefers the CNG implementation and falls back to the default SHA256 provider where CNG
        // cannot be created.
        try { sha = new SHA256Cng(); }
        catch (PlatformNotSupportedException) { sha = SHA256.Create(); }
        catch (CryptographicException) { sha = SHA256.Create(); }
        using (sha)
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Resolves a manifest-relative path under root, or throws InvalidDataException. It rejects any
    /// colon (drive letters and stream names), rooted paths, and any ".", ".." or empty segment,
    /// which also rejects "a//b" and trailing slashes.
    /// </summary>
    public static string SafeTarget(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative) || relative.Split(new[] { '/', '\\' }).Any(p => p == ".." || p == "." || p == "")) throw new InvalidDataException("Geçersiz dosya yolu: " + relative);
        // Adding a trailing separator to the root means "C:\Game2\x" does not pass the prefix test
        // for root "C:\Game". Both slashes are converted to the platform's separator so
        // "world/a.dat" resolves to "C:\Game\world\a.dat" on Windows and "/game/world/a.dat" on Linux.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya yolu client dışına çıkıyor.");
        return full;
    }
    /// <summary>
    /// Maps a manifest path to its install location. Paths under data/client-world/ and
    /// data/client-character/ are moved to world/ and character/ under ClientRoot. The original
    /// path is passed through SafeTarget as well, so it must also pass those checks. Launcher files
    /// go under BaseDir, and everything else goes under ClientRoot.
    /// </summary>
    private string Target(PatchFile entry) {
        if (entry.path.StartsWith("data/client-world/", StringComparison.OrdinalIgnoreCase)) { SafeTarget(cfg.ClientRoot, entry.path); return SafeTarget(cfg.ClientRoot, "world/" + entry.path.Substring("data/client-world/".Length)); }
        if (entry.path.StartsWith("data/client-character/", StringComparison.OrdinalIgnoreCase)) { SafeTarget(cfg.ClientRoot, entry.path); return SafeTarget(cfg.ClientRoot, "character/" + entry.path.Substring("data/client-character/".Length)); }
        bool launcher = entry.path.StartsWith("ZentaLix.", StringComparison.OrdinalIgnoreCase) || entry.path.StartsWith("launcher_assets/", StringComparison.OrdinalIgnoreCase);
        return SafeTarget(launcher ? cfg.BaseDir : cfg.ClientRoot, entry.path);
    }
    public async Task<PatchResult> Patch(IProgress<PatchProgress> progress, CancellationToken token) {
        return await Patch(progress, token, false);
    }
    /// <summary>
    /// Progress runs from 0 to 20 while checking, 20 to 95 while downloading, and reaches 100 only
    /// after a direct install. The game must not be running, because its files may be replaced.
    /// </summary>
    public async Task<PatchResult> Patch(IProgress<PatchProgress> progress, CancellationToken token, bool fullVerification) {
        if (GameRunning()) throw new InvalidOperationException("Güncellemeden önce oyunu kapatın.");
        progress.Report(new PatchProgress { Message = "Güncelleme listesi alınıyor…" });
        Manifest manifest = null;
        // Up to three attempts. A deserialization error counts as a failed attempt just like an
        // HTTP error, and break runs only after a successful parse.
        for (int attempt = 0; attempt < 3; attempt++) {
            try { using (HttpResponseMessage response = await http.GetAsync(cfg.ManifestUrl, token)) { response.EnsureSuccessStatusCode(); manifest = json.Deserialize<Manifest>(await response.Content.ReadAsStringAsync()); } break; }
            catch (OperationCanceledException) { throw; }
            catch { if (attempt == 2) throw; await Task.Delay(500 * (attempt + 1), token); }
        }
        if (manifest == null || manifest.files == null) throw new InvalidDataException("Manifest dosya listesi bulunamadı.");
        // Every entry is validated before any file is touched. The set is keyed by resolved
        // target, case-insensitively, so "data/client-world/a" and "world/a" count as duplicates.
        // The same set later tells the cache which entries are still listed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.files) {
            if (file == null || file.size < 0 || !Regex.IsMatch(file.sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Manifest boyut veya SHA-256 bilgisi geçersiz.");
            if (!seen.Add(Target(file))) throw new InvalidDataException("Manifestte aynı dosya birden fazla var.");
        }
        PatchVerificationCache verificationCache = new PatchVerificationCache(cfg);
        // Hashing blocks, so the whole scan runs on the thread pool. Cancellation is checked
        // before each file.
        List<PatchFile> changes = await Task.Run(delegate {
            List<PatchFile> pending = new List<PatchFile>(); int checkedCount = 0; Stopwatch reported = Stopwatch.StartNew();
            foreach (var required in manifest.files) {
                token.ThrowIfCancellationRequested(); string target = Target(required); FileInfo info = new FileInfo(target);
                bool matches = false;
                if (info.Exists && info.Length == required.size) {
                    string extension = Path.GetExtension(target);
                    // Files with the extensions .tbl, .exe and .dll are always rehashed, even when
                    // the cache would vouch for them.
                    bool alwaysHashed = extension.Equals(".tbl", StringComparison.OrdinalIgnoreCase) || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
                    matches = !fullVerification && !alwaysHashed && verificationCache.Matches(target, info, required);
                    if (!matches) {
                        // The timestamps are taken before hashing and compared again after
                        // Refresh. A file rewritten while it was being hashed therefore counts as
                        // a mismatch and is not remembered.
                        long modified = info.LastWriteTimeUtc.Ticks, created = info.CreationTimeUtc.Ticks;
                        string actual = Hash(target); info.Refresh();
                        matches = info.Exists && info.Length == required.size && info.LastWriteTimeUtc.Ticks == modified && info.CreationTimeUtc.Ticks == created && actual.Equals(required.sha256, StringComparison.OrdinalIgnoreCase);
                        if (matches) verificationCache.Remember(target, info, actual);
                    }
                }
                // Any mismatch, including a missing file or a wrong size, drops the file's cache
                // entry so a stale record cannot vouch for it later.
                if (!matches) { verificationCache.Forget(target); pending.Add(required); }
                checkedCount++;
                // Reports at most every 100 ms, but always for the last file. For example, 50 of
                // 200 files checked gives 20.0 * 50 / 200 = 5%.
                if (checkedCount == manifest.files.Count || reported.ElapsedMilliseconds >= 100) { progress.Report(new PatchProgress { Message = "Kontrol ediliyor: " + required.path, Percent = 20.0 * checkedCount / Math.Max(1, manifest.files.Count), Detail = manifest.version }); reported.Restart(); }
            }
            return pending;
        }, token);
        // A new GUID folder per run keeps staged files from different runs apart. The staged
        // layout follows the manifest path, not the mapped target.
        string staging = Path.Combine(cfg.BaseDir, ".launcher-staging", Guid.NewGuid().ToString("N"));
        var plan = new List<UpdateEntry>();
        // The floor of 1 avoids dividing by zero when nothing needs downloading or every changed
        // file is empty.
        double expected = Math.Max(1, changes.Sum(f => (double)f.size)), done = 0;
        foreach (var file in changes) {
            string stage = SafeTarget(staging, file.path); Directory.CreateDirectory(Path.GetDirectoryName(stage));
            // Without fileBaseUrl, files come from a query endpoint on the manifest's host. With
            // it, the base is resolved against ManifestUrl and a trailing slash is forced so that
            // the file path is appended to it. Each segment is escaped separately, so "world/a
            // b.dat" becomes "world/a%20b.dat" and the slashes stay.
            Uri url = string.IsNullOrEmpty(manifest.fileBaseUrl)
                ? new Uri(new Uri(cfg.ManifestUrl), "/launcher/file?path=" + Uri.EscapeDataString(file.path))
                : new Uri(new Uri(new Uri(cfg.ManifestUrl), manifest.fileBaseUrl.TrimEnd('/') + "/"), string.Join("/", file.path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString)));
            for (int attempt = 0; attempt < 3; attempt++) {
                try {
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // file in memory first.
                    using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)) {
                        response.EnsureSuccessStatusCode();
                        using (Stream network = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                            byte[] buffer = new byte[65536]; long current = 0; Stopwatch reported = Stopwatch.StartNew();
                            int read;
                            while ((read = await network.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
                                // Stops as soon as more bytes arrive than the manifest size
                                // allows, rather than after the whole body has been downloaded.
                                current += read; if (current > file.size) throw new InvalidDataException("Dosya boyutu manifesti aşıyor: " + file.path);
                                await output.WriteAsync(buffer, 0, read, token);
                                // The percent uses bytes finished from earlier files plus bytes of
                                // this file. For example, 500 of 1000 expected bytes gives 20 + 75
                                // * 0.5 = 57.5%. A retry resets current, so the bar can move back.
                                if (reported.ElapsedMilliseconds > 80) { progress.Report(new PatchProgress { Message = "İndiriliyor: " + file.path, Percent = 20 + 75.0 * (done + current) / expected, Detail = (done + current).ToString("N0") + " / " + expected.ToString("N0") + " bayt" }); reported.Restart(); }
                            }
                        }
                    }
                    // Runs after the output stream is closed, so the length and hash reflect the
                    // finished file. A mismatch throws and is retried like a network error.
                    if (new FileInfo(stage).Length != file.size || !(await Task.Run(() => Hash(stage), token)).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya doğrulanamadı: " + file.path);
                    break;
                } catch (OperationCanceledException) { throw; } catch { if (attempt == 2) throw; await Task.Delay(500 * (attempt + 1), token); }
            }
            // Installation is deferred until every changed file has been downloaded and verified.
            done += file.size; plan.Add(new UpdateEntry { Source = stage, Target = Target(file) });
        }
        string ownExe = System.Reflection.Assembly.GetEntryAssembly().Location;
        // When the running executable is itself a target, it cannot be overwritten while in use,
        // so installation is handed off.
        bool updaterChanged = plan.Any(f => string.Equals(f.Target, ownExe, StringComparison.OrdinalIgnoreCase));
        // The server address from the manifest is saved before anything is installed. The port is
        // taken only when it lies in 1–65535.
        if (!string.IsNullOrEmpty(manifest.game_ip)) cfg.Set("GAME_IP", manifest.game_ip);
        if (manifest.game_port > 0 && manifest.game_port <= 65535) cfg.Set("GAME_PORT", manifest.game_port.ToString(CultureInfo.InvariantCulture));
        cfg.Save();
        // In this branch nothing is installed and progress never reaches 100. The returned
        // PlanPath is what StartUpdater and ApplyUpdate consume.
        if (updaterChanged) {
            await Task.Run(() => verificationCache.Save(seen), token);
            string planFile = Path.Combine(staging, "update-plan.json");
            File.WriteAllText(planFile, json.Serialize(new UpdatePlan { Parent = Process.GetCurrentProcess().Id, Executable = ownExe, Root = cfg.BaseDir, Files = plan }), Encoding.UTF8);
            return new PatchResult { Changed = changes.Count, Version = manifest.version, PlanPath = planFile };
        }
        // Files are installed in manifest order through IniFile.AtomicInstall, with a
        // ".launcher.bak" path beside each target.
        foreach (var file in plan) { Directory.CreateDirectory(Path.GetDirectoryName(file.Target)); IniFile.AtomicInstall(file.Source, file.Target, file.Target + ".launcher.bak"); }
        await Task.Run(() => verificationCache.Save(seen), token);
        // The game is checked again after installing. If it started meanwhile, this throws even
        // though the files are already in place.
        if (GameRunning()) throw new InvalidOperationException("Ses dosyasini tamamlamak icin oyun pencerelerini kapatin.");
        progress.Report(new PatchProgress { Message = "Tüm dosyalar güncel.", Percent = 100, Detail = "Sürüm: " + manifest.version });
        return new PatchResult { Changed = changes.Count, Version = manifest.version };
    }
    /// <summary>
    /// True while any process of GameProcesses runs. Each process object is disposed.
    /// </summary>
    public bool GameRunning() {
        Process[] running = GameProcesses(); foreach (Process process in running) process.Dispose();
        return running.Length > 0;
    }
    /// <summary>
    /// Processes are matched by executable name first, then by full module path. A process whose
    /// module cannot be read counts as the game, so patching does not proceed. Processes that do
    /// not match are disposed; the caller disposes the returned ones.
    /// </summary>
    public Process[] GameProcesses() {
        string expected = Path.GetFullPath(Path.Combine(cfg.ClientRoot, cfg.Get("GAME_EXE", "Hero.exe"))); var matched = new List<Process>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected))) {
            bool game; try { game = string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase); } catch { game = true; }
            if (game) matched.Add(process); else process.Dispose();
        }
        return matched.ToArray();
    }
    /// <summary>
    /// Parses a small binary file: two tables, each a uint32 count of at most 256 followed by that
    /// many uint16 values; then a uint32 that must be 61; then 61 rows, each a byte, a uint32 size
    /// of at most 8, and that many uint16 values. Any other layout returns false and leaves the
    /// file untouched. Returns true only when bytes were rewritten.
    /// </summary>
    public static bool FixSystemMenuHotkey(string path) {
        if (!File.Exists(path)) return false;
        FileInfo info = new FileInfo(path); if (info.Length > 65536) return false;
        byte[] data = File.ReadAllBytes(path); if (data.Length > 65536) return false;
        List<int> offsets = new List<int>();
        try {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data))) {
                for (int tables = 0; tables < 2; tables++) { uint count = reader.ReadUInt32(); if (count > 256) return false; for (uint i = 0; i < count; i++) reader.ReadUInt16(); }
                if (reader.ReadUInt32() != 61) return false;
                for (int row = 0; row < 61; row++) {
                    reader.ReadByte(); uint size = reader.ReadUInt32(); if (size > 8) return false;
                    // Only single-value rows record an offset. The offset is taken before the
                    // value is read, so it points at the value's low byte.
                    offsets.Add(size == 1 ? (int)reader.BaseStream.Position : -1);
                    for (uint i = 0; i < size; i++) reader.ReadUInt16();
                }
                // Trailing bytes, or a row 59 that is not single-valued, mean the layout is not
                // recognized.
                if (reader.BaseStream.Position != data.Length || offsets[59] < 0) return false;
            }
        } catch (EndOfStreamException) { return false; }
        bool changed = false;
        for (int id = 0; id < offsets.Count; id++) {
            int offset = offsets[id]; if (offset < 0) continue;
            ushort current = BitConverter.ToUInt16(data, offset);
            // Row 59 is forced to 1, other rows holding 1 become 68, and everything else stays.
            // For example, row 12 with 1 becomes 68, row 59 with 5 becomes 1, and row 3 with 7 is
            // unchanged.
            ushort corrected = id == 59 ? (ushort)1 : (current == 1 ? (ushort)68 : current);
            // Written back little-endian, matching how BitConverter read it on x86 Windows.
            if (current != corrected) { data[offset] = (byte)corrected; data[offset + 1] = (byte)(corrected >> 8); changed = true; }
        }
        // The backup is made only once, so the first pre-change copy is kept across later runs.
        if (changed) { if (!File.Exists(path + ".esc.bak")) File.Copy(path, path + ".esc.bak"); File.WriteAllBytes(path, data); }
        return changed;
    }

    /// <summary>
    /// Checks graphics prerequisites first, which may prompt for elevation, then validates the
    /// executable and address before changing any file. Then it repairs hotkey files, writes a
    /// single login server into Server.ini, and starts the client from ClientRoot with a fixed
    /// argument string.
    /// </summary>
    public void StartGame() {
        EnsureLegacyDirectX();
        EnsureNativeDirect3D();
        string exe = Path.Combine(cfg.ClientRoot, cfg.Get("GAME_EXE", "Hero.exe")); if (!File.Exists(exe)) throw new FileNotFoundException("Hero.exe bulunamadı.");
        // GAME_IP must be an IP literal, so host names are rejected here.
        IPAddress ip; int port; if (!IPAddress.TryParse(cfg.Get("GAME_IP", LauncherConfig.ProductionGameIP), out ip) || !int.TryParse(cfg.Get("GAME_PORT", "15300"), out port) || port < 1 || port > 65535) throw new InvalidDataException("Oyun bağlantı ayarı geçersiz.");
        FixSystemMenuHotkey(Path.Combine(cfg.ClientRoot, "inithotkey.ini"));
        FixSystemMenuHotkey(Path.Combine(cfg.ClientRoot, "newHotkey.ini"));
        string userData = Path.Combine(cfg.ClientRoot, "userdata");
        // Every file under userdata except backups is passed through the hotkey repair. Files that
        // do not match the binary layout are left as they are.
        if (Directory.Exists(userData)) foreach (string file in Directory.GetFiles(userData, "*", SearchOption.AllDirectories)) if (!file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) FixSystemMenuHotkey(file);
        IniFile server = new IniFile(Path.Combine(cfg.ClientRoot, "Server.ini"));
        server.Set("LOGIN_SERVER", "COUNT", "1"); server.Set("LOGIN_SERVER", "IP_0", ip.ToString()); server.Set("LOGIN_SERVER", "Port_0", port.ToString(CultureInfo.InvariantCulture)); server.Save();
        ProcessStartInfo startInfo = new ProcessStartInfo(exe, "!TianDiHuangLauncher~#") { WorkingDirectory = cfg.ClientRoot, UseShellExecute = true };
        Process.Start(startInfo);
    }
    /// <summary>
    /// Case-insensitive substring test on either field. Null fields are treated as empty.
    /// </summary>
    public static bool IsDgVoodooBinary(string productName, string fileDescription) {
        return (productName ?? "").IndexOf("dgVoodoo", StringComparison.OrdinalIgnoreCase) >= 0 || (fileDescription ?? "").IndexOf("dgVoodoo", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// The runtime counts as present when d3dx9_25.dll is found in either the client folder or the
    /// 32-bit system folder.
    /// </summary>
    public static bool HasLegacyD3DXRuntime(string clientRoot, string systemX86) {
        return File.Exists(Path.Combine(clientRoot, "d3dx9_25.dll")) || File.Exists(Path.Combine(systemX86, "d3dx9_25.dll"));
    }
    /// <summary>
    /// The whole installer is hashed, so a missing, truncated or altered file returns false and is
    /// never run.
    /// </summary>
    public static bool IsExpectedDirectXWebSetup(string path) {
        return File.Exists(path) && Hash(path).Equals(DirectXWebSetupSha256, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Needs the 32-bit d3d9.dll. If d3dx9_25.dll is missing, it runs the verified installer
    /// quietly with elevation and waits up to 900000 ms (15 minutes). On timeout the installer is
    /// killed. Afterwards the DLL is checked again.
    /// </summary>
    public void EnsureLegacyDirectX() {
        string systemX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        if (!File.Exists(Path.Combine(systemX86, "d3d9.dll"))) throw new IOException("Windows'in 32-bit Direct3D 9 bileşeni bulunamadı. Windows Update veya Windows sistem onarımını çalıştırıp yeniden deneyin.");
        if (HasLegacyD3DXRuntime(cfg.ClientRoot, systemX86)) return;
        string setup = Path.Combine(cfg.ClientRoot, "data", "prereq", "dxwebsetup.exe");
        if (!IsExpectedDirectXWebSetup(setup)) throw new IOException("Eski DirectX bileşeni eksik. Launcher onarımında Microsoft DirectX dosyası bulunamadı veya doğrulanamadı; Dosyaları Kontrol Et'i çalıştırın.");
        ProcessStartInfo startInfo = new ProcessStartInfo(setup, "/Q") { WorkingDirectory = Path.GetDirectoryName(setup), UseShellExecute = true, Verb = "runas" };
        try {
            using (Process process = Process.Start(startInfo)) {
                if (process == null) throw new IOException("Microsoft DirectX kurulumu başlatılamadı.");
                if (!process.WaitForExit(900000)) { process.Kill(); throw new IOException("Microsoft DirectX kurulumu zaman aşımına uğradı."); }
                if (process.ExitCode != 0) throw new IOException("Microsoft DirectX kurulumu hata koduyla tamamlandı: " + process.ExitCode.ToString(CultureInfo.InvariantCulture));
            }
        } catch (System.ComponentModel.Win32Exception error) {
            // 1223 is the native code this handler reports as a declined elevation prompt. Other
            // Win32 errors propagate unchanged.
            if (error.NativeErrorCode == 1223) throw new IOException("DirectX bileşenini kurmak için gereken Windows yönetici onayı verilmedi; oyun başlatılmadı.", error);
            throw;
        }
        if (!HasLegacyD3DXRuntime(cfg.ClientRoot, systemX86)) throw new IOException("DirectX kurulumu bitti ancak d3dx9_25.dll doğrulanamadı. Windows'u yeniden başlatıp tekrar deneyin.");
    }
    /// <summary>
    /// Deletes wrapper copies of the listed Direct3D and DirectDraw DLLs from the client folder,
    /// along with their config file. DLLs are picked only by version-info text, so other copies are
    /// kept. A file still present after deletion stops the launch.
    /// </summary>
    public void EnsureNativeDirect3D() {
        string[] names = { "D3D8.dll", "D3D9.dll", "DDraw.dll", "D3DImm.dll" };
        foreach (string name in names) {
            string path = Path.Combine(cfg.ClientRoot, name);
            if (File.Exists(path)) {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                if (IsDgVoodooBinary(version.ProductName, version.FileDescription)) {
                    File.Delete(path);
                    if (File.Exists(path)) throw new IOException("dgVoodoo bileşeni kaldırılamadı: " + name + ". Oyunu başlatmadan önce Hero Online Turkey klasöründeki dosyayı kullanan programı kapatın.");
                }
            }
        }
        string config = Path.Combine(cfg.ClientRoot, "dgVoodoo.conf");
        if (File.Exists(config)) {
            File.Delete(config);
            if (File.Exists(config)) throw new IOException("dgVoodoo.conf kaldırılamadı; oyun başlatılmadı.");
        }
    }
    /// <summary>
    /// The running launcher executable (the entry assembly, not the Mono runtime) is copied next
    /// to the plan, overwriting any earlier copy. The copy does the work, so the original
    /// executable is free to be replaced.
    /// </summary>
    public static void StartUpdater(string plan) {
        string updater = Path.Combine(Path.GetDirectoryName(plan), "ZentaLix.Updater.exe");
        File.Copy(System.Reflection.Assembly.GetEntryAssembly().Location, updater, true);
        Process.Start(new ProcessStartInfo(updater, "--apply-update \"" + plan + "\"") { UseShellExecute = false, CreateNoWindow = true });
    }
    /// <summary>
    /// Waits up to 30 s for the launcher to exit, polling HasExited because WaitForExit does not
    /// work on a process that is not a child under Mono. ArgumentException means it is already
    /// gone and is ignored, but a timeout throws. A locked file is retried 31 times with 30 pauses
    /// of 200 ms (about 6 s) before the IOException escapes. Finally the launcher is restarted with BaseDir
    /// as the working directory.
    /// </summary>
    public static void ApplyUpdate(string planFile) {
        UpdatePlan plan = new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(planFile));
        try { using (Process parent = Process.GetProcessById(plan.Parent)) { for (int i = 0; !parent.HasExited; i++) { if (i >= 150) throw new IOException("Launcher kapanmadı."); Thread.Sleep(200); } } } catch (ArgumentException) { }
        foreach (UpdateEntry file in plan.Files) {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Target));
            for (int i = 0; ; i++) {
                try { IniFile.AtomicInstall(file.Source, file.Target, file.Target + ".launcher.bak"); break; }
                catch (IOException) { if (i >= 30) throw; Thread.Sleep(200); }
            }
        }
        Process.Start(new ProcessStartInfo(plan.Executable) { WorkingDirectory = plan.Root, UseShellExecute = true });
    }
}
}
