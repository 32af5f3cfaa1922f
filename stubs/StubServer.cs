/*
 * Stand-in for the launcher's server (patch, registration and diagnostics), which cannot be had
 * here. It listens on 127.0.0.1 and serves a manifest computed from the files of a folder, those
 * files, an in-memory account list and a folder where posted diagnostic reports are kept.
 * Usage: ZentaLix.Stubs.exe <http port> <served folder> <reports folder> <game port>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZentaLix.Stubs {
public sealed class StubServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    private readonly string served, reports;
    private readonly int gamePort;
    private readonly HashSet<string> accounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    private int reportCount;
    public StubServer(int port, string servedFolder, string reportsFolder, int gamePort) {
        served = Path.GetFullPath(servedFolder); reports = Path.GetFullPath(reportsFolder); this.gamePort = gamePort;
        Directory.CreateDirectory(reports);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }
    public void Dispose() { listener.Close(); }
    public static void Main(string[] args) {
        int gamePort = int.Parse(args[3]);
        using (new StubServer(int.Parse(args[0]), args[1], args[2], gamePort)) using (new LoginServer(gamePort)) {
            Console.WriteLine("stub server on 127.0.0.1:" + args[0] + ", login server on 127.0.0.1:" + gamePort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
    private void Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
        }
    }
    private void Handle(HttpListenerContext context) {
        HttpListenerResponse response = context.Response;
        try {
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            if (route == "GET /launcher/health") Reply(response, 200, new { ok = true });
            else if (route == "GET /launcher/manifest") Reply(response, 200, Manifest());
            else if (route == "GET /launcher/file") SendFile(response, context.Request.QueryString["path"]);
            else if (route == "POST /launcher/register") Register(response, Body(context.Request));
            else if (route == "POST /launcher/diagnostics") {
                File.WriteAllText(Path.Combine(reports, "report-" + Interlocked.Increment(ref reportCount).ToString("D4") + ".json"), Body(context.Request), new UTF8Encoding(false));
                Reply(response, 200, new { ok = true });
            }
            else Reply(response, 404, new { ok = false, message = "Not found" });
        } catch (Exception error) { try { Reply(response, 500, new { ok = false, message = error.Message }); } catch (Exception) { } }
    }
    private static string Body(HttpListenerRequest request) { using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd(); }
    private void Reply(HttpListenerResponse response, int status, object value) { Send(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(value))); }
    private static void Send(HttpListenerResponse response, int status, string type, byte[] data) {
        response.StatusCode = status; response.ContentType = type; response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length); response.Close();
    }
    /// <summary>
    /// Every file under the served folder, as a path relative to it with '/' separators.
    /// </summary>
    private List<string> ServedPaths() {
        return Directory.GetFiles(served, "*", SearchOption.AllDirectories).Select(file => file.Substring(served.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(path => path, StringComparer.Ordinal).ToList();
    }
    private object Manifest() {
        var files = ServedPaths().Select(path => { string file = Path.Combine(served, path); return new { path = path, size = new FileInfo(file).Length, sha256 = Hash(File.ReadAllBytes(file)) }; }).ToList();
        // The version names the content, so it changes whenever a served file does.
        string version = Hash(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(file => file.path + " " + file.sha256)))).Substring(0, 12);
        return new { version = version, game_ip = "127.0.0.1", game_port = gamePort, files = files };
    }
    private void SendFile(HttpListenerResponse response, string path) {
        if (path == null || !ServedPaths().Contains(path)) { Reply(response, 404, new { ok = false, message = "No such file" }); return; }
        Send(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(served, path)));
    }
    private void Register(HttpListenerResponse response, string body) {
        var account = json.Deserialize<Dictionary<string, object>>(body);
        object user;
        if (account == null || !account.TryGetValue("username", out user) || !(user is string) || (string)user == "") { Reply(response, 400, new { ok = false, message = "Kullanıcı adı eksik." }); return; }
        bool added; lock (accounts) added = accounts.Add((string)user);
        if (added) Reply(response, 200, new { ok = true, message = "Hesap oluşturuldu." });
        else Reply(response, 409, new { ok = false, message = "Bu kullanıcı adı zaten kullanılıyor." });
    }
    private static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
}
}
