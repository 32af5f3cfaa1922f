/*
 * Remembers the hash, length and UTC timestamps of files that Patch has already hashed and found
 * matching, so later runs can skip rehashing a file whose size and timestamps have not changed.
 * The cache is loaded once in the constructor. Patch then calls Matches, Remember and Forget per
 * file, and finally Save with the set of targets still listed in the manifest. The data is stored
 * per user, encrypted with DPAPI under CurrentUser, and entries recorded for a different client
 * root are ignored.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZentaLix {
    public sealed class ProtectedPatchVerificationCache {
        public sealed class Entry { public string Root; public string Target; public string Sha256; public long Length; public long Modified; public long Created; }
        private readonly string path;
        private readonly string clientRoot;
        /// <summary>
        /// Keys are full target paths compared case-insensitively, matching the targets Patch
        /// resolves.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(System.StringComparer.OrdinalIgnoreCase);
        public ProtectedPatchVerificationCache(LauncherConfig config) {
            clientRoot = config.ClientRoot;
            path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZentaLix", "verify-cache.json");
            if (!System.IO.File.Exists(path)) return;
            try {
                // Any failure while reading, decrypting or parsing clears the whole cache, so
                // every file gets rehashed.
                foreach (Entry entry in new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Entry[]>(System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)))) {
                    // Entries from another client folder are skipped. A later duplicate target
                    // overwrites an earlier one.
                    if (entry.Root.Equals(config.ClientRoot, System.StringComparison.OrdinalIgnoreCase)) entries[entry.Target] = entry;
                }
            } catch { entries.Clear(); }
        }
        public bool Matches(string target, System.IO.FileInfo info, PatchFile expected) {
            Entry entry;
            // The cache cannot vouch on its own: the recorded hash must equal the manifest's, the
            // length must equal the manifest size, and both timestamps must be unchanged.
            return entries.TryGetValue(target, out entry) && entry.Sha256.Equals(expected.sha256, System.StringComparison.OrdinalIgnoreCase) && entry.Length == expected.size && entry.Modified == info.LastWriteTimeUtc.Ticks && entry.Created == info.CreationTimeUtc.Ticks;
        }
        public void Remember(string target, System.IO.FileInfo info, string sha256) {
            string root = System.IO.Path.GetDirectoryName(path);
            System.IO.Directory.CreateDirectory(root);
            entries[target] = new Entry { Root = clientRoot, Target = target, Sha256 = sha256.ToLowerInvariant(), Length = info.Length, Modified = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks };
        }
        public void Forget(string target) { entries.Remove(target); }
        public void Save(System.Collections.Generic.HashSet<string> active) {
            // Drops entries for targets no longer listed in the manifest, or whose file has since
            // disappeared.
            foreach (string missing in new List<string>(entries.Keys)) if (!active.Contains(missing) || !System.IO.File.Exists(missing)) entries.Remove(missing);
            string root = System.IO.Path.GetDirectoryName(path), temporary = System.IO.Path.Combine(root, System.Guid.NewGuid().ToString("N") + ".tmp");
            System.IO.Directory.CreateDirectory(root);
            try {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new List<Entry>(entries.Values)));
                System.IO.File.WriteAllBytes(temporary, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
                // The encrypted data goes to a temporary file that then replaces the old cache, so
                // an interrupted write leaves the previous cache in place. Errors are swallowed
                // because the cache only saves time.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null); else System.IO.File.Move(temporary, path);
            } catch { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }
    }
}
