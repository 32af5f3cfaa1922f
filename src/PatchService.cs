/*
 * Defines the JSON shapes of the patch manifest and the API replies; their lowercase property
 * names are what JavaScriptSerializer matches. It also keeps a per-installation cache of file
 * hashes that were already verified. The cache loads its JSON file once in its constructor and
 * answers Matches from memory. Remember and Forget change only memory, and Save writes back while
 * dropping entries whose paths are not in the current target set. Read and write failures of the
 * cache file are swallowed, so a lost cache only forces files to be hashed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZentaLix {
public sealed class PatchFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
public sealed class Manifest { public string version { get; set; } public string fileBaseUrl { get; set; } public string game_ip { get; set; } public int game_port { get; set; } public List<PatchFile> files { get; set; } }
public sealed class ApiResult { public bool ok { get; set; } public string message { get; set; } }
public sealed class PatchProgress { public string Message; public double Percent; public string Detail; }
public sealed class PatchVerificationEntry { public long Size; public long WriteTicks; public long CreationTicks; public long VerifiedTicks; public string SHA256; }
public sealed class PatchVerificationState { public int Schema; public Dictionary<string,PatchVerificationEntry> Files; }
internal sealed class PatchVerificationCache {
    private readonly string path;
    private readonly Dictionary<string,PatchVerificationEntry> files = new Dictionary<string,PatchVerificationEntry>(StringComparer.OrdinalIgnoreCase);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
    public PatchVerificationCache(LauncherConfig cfg) {
        // Base directory, client root and manifest URL together name the cache, so a different
        // installation or patch server gets its own file. The paths are lowercased so that
        // different casings of the same Windows path give the same key.
        string identity = cfg.BaseDir.ToLowerInvariant() + "\n" + cfg.ClientRoot.ToLowerInvariant() + "\n" + cfg.ManifestUrl;
        string key;
        using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
        // The hex digest is always 64 characters, giving a fixed-length file name free of path
        // characters.
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeDor", "patch-cache", key + ".json");
        try {
            FileInfo info = new FileInfo(path);
            // The 8 MiB size cap matches MaxJsonLength.
            if (!info.Exists || info.Length > 8*1024*1024) return;
            var state = json.Deserialize<PatchVerificationState>(File.ReadAllText(path));
            // A schema other than 1, a missing map or more than 100000 entries leaves the cache
            // empty rather than partly loaded.
            if (state == null || state.Schema != 1 || state.Files == null || state.Files.Count > 100000) return;
            // Entries are copied into a case-insensitive map, so keys differing only by case
            // collapse and the last one read wins; null entries are dropped.
            foreach (var item in state.Files)
                if (item.Value != null) files[item.Key] = item.Value;
        }
        catch(IOException) {} catch(UnauthorizedAccessException) {} catch(ArgumentException) {} catch(InvalidOperationException) {}
    }
    public bool Matches(string destination, FileInfo info, PatchFile entry) {
        PatchVerificationEntry cached;
        const long freshnessLimit=TimeSpan.TicksPerDay;
        // A hit requires a verification less than a day old and a non-negative age, so a
        // VerifiedTicks in the future after a clock change counts as stale. Size, write time and
        // creation time must be unchanged, and the stored hash must equal the manifest's expected
        // one. For example, an untouched file verified 23 hours ago matches, but one verified 25
        // hours ago must be hashed again.
        return files.TryGetValue(destination,out cached) &&
               DateTime.UtcNow.Ticks-cached.VerifiedTicks>=0 && DateTime.UtcNow.Ticks-cached.VerifiedTicks<freshnessLimit &&
               info.Length==cached.Size && info.LastWriteTimeUtc.Ticks==cached.WriteTicks && info.CreationTimeUtc.Ticks==cached.CreationTicks &&
               String.Equals(cached.SHA256,entry.sha256,StringComparison.OrdinalIgnoreCase);
    }
    public void Remember(string destination, FileInfo info, string hash) {
        // Size and timestamps come from the FileInfo passed in, so it has to describe the file as
        // it was when hashed, because Matches compares against exactly these values.
        files[destination]=new PatchVerificationEntry{Size=info.Length,WriteTicks=info.LastWriteTimeUtc.Ticks,CreationTicks=info.CreationTimeUtc.Ticks,SHA256=hash,VerifiedTicks=DateTime.UtcNow.Ticks};
    }
    public void Forget(string destination) { files.Remove(destination); }
    public void Save(HashSet<string> currentTargets) {
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only keys present in currentTargets are written, so the file does not keep paths the
            // current target set no longer contains.
            Dictionary<string,PatchVerificationEntry> retained=files.Where(item=>currentTargets.Contains(item.Key)).ToDictionary(item=>item.Key,item=>item.Value,StringComparer.OrdinalIgnoreCase);
            File.WriteAllText(temporary,json.Serialize(new PatchVerificationState{Schema=1,Files=retained}),new UTF8Encoding(false));
            // When a cache file already exists, the previous one is kept as .bak.
            IniFile.AtomicInstall(temporary,path,path+".bak");
        }
        catch(IOException) {} catch(UnauthorizedAccessException) {} catch(ArgumentException) {} catch(InvalidOperationException) {}
        finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
}
public sealed class UpdateEntry { public string Source; public string Target; }
public sealed class UpdatePlan { public int Parent; public string Executable; public string Root; public List<UpdateEntry> Files; }
public sealed class PatchResult { public int Changed; public string Version; public string PlanPath; }
}
