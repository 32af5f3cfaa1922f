// The rules that patching and crash support rest on: the verification cache, the asset index
// check and the path guard.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZentaLix.Tests {
/// <summary>
/// The first two tests build an Installation without its servers, so only its temporary folder and
/// its config are used, while the path guard needs neither.
/// </summary>
public class CoreTests {
    [Fact]
    public void VerificationCacheVouchesOnlyForRememberedUnchangedFilesAndSavesOnlyGivenTargets() {
        using (var env = new Installation(false)) {
            // Both files hold three bytes, so the size of 3 in each entry matches and only the
            // hash and the remembered state decide.
            string kept = Installation.Write(Path.Combine(env.Client, "kept.dat"), "abc"), dropped = Installation.Write(Path.Combine(env.Client, "dropped.dat"), "def");
            var keptEntry = new PatchFile { path = "kept.dat", size = 3, sha256 = Services.Hash(kept) };
            var droppedEntry = new PatchFile { path = "dropped.dat", size = 3, sha256 = Services.Hash(dropped) };
            var cache = new PatchVerificationCache(env.Config);
            cache.Remember(kept, new FileInfo(kept), keptEntry.sha256); cache.Remember(dropped, new FileInfo(dropped), droppedEntry.sha256);
            Assert.True(cache.Matches(kept, new FileInfo(kept), keptEntry));
            // Same path, same size and unchanged file but a different hash must not match, so the
            // cache compares the remembered hash with the entry's, not just size and time.
            Assert.False(cache.Matches(kept, new FileInfo(kept), new PatchFile { path = "kept.dat", size = 3, sha256 = new string('0', 64) }));
            // Only kept is passed to Save, so a fresh cache read from the same config is expected
            // to know kept and to have forgotten dropped, as the next two asserts check.
            cache.Save(new HashSet<string> { kept });
            var loaded = new PatchVerificationCache(env.Config);
            Assert.True(loaded.Matches(kept, new FileInfo(kept), keptEntry));
            Assert.False(loaded.Matches(dropped, new FileInfo(dropped), droppedEntry));
            // The new text has the same three bytes as before, and the write time is pushed a
            // minute ahead so the change shows even where the clock would give the same time; the
            // cache must then stop vouching.
            File.WriteAllText(kept, "xyz"); File.SetLastWriteTimeUtc(kept, DateTime.UtcNow.AddMinutes(1));
            Assert.False(loaded.Matches(kept, new FileInfo(kept), keptEntry));
        }
    }
    [Fact]
    public void CheckMapAssetsCountsMissingAndDifferentFilesAndRejectsOtherPaths() {
        using (var env = new Installation(false)) {
            string icon = Installation.Write(Path.Combine(env.Client, "icon", "a.dxt"), "icon");
            Installation.Write(Path.Combine(env.Client, "ui", "b.uif"), "ui");
            string index = Path.Combine(env.Client, "data", "jangan-map-assets.json"), other = new string('0', 64);
            // The index has three entries: icon/a.dxt matches in size 4 and hash, ui\b.uif (a
            // backslash in the JSON value) is present but its hash is all zeros, and
            // data/tb_Item.tbl does not exist, giving checked=3 missing=1 different=1.
            Installation.Write(index, "[{\"path\":\"icon/a.dxt\",\"size\":4,\"sha256\":\"" + Services.Hash(icon) + "\"},{\"path\":\"ui\\\\b.uif\",\"size\":2,\"sha256\":\"" + other + "\"},{\"path\":\"data/tb_Item.tbl\",\"size\":1,\"sha256\":\"" + other + "\"}]");
            // The different file is reported as ui/b.uif, so the backslash in the index is
            // expected to come out as '/'.
            Assert.Equal("MAP_ASSETS checked=3 missing=1 different=1 different:ui/b.uif missing:data/tb_Item.tbl", CrashSupport.CheckMapAssets(env.Client));
            // An index whose only entry lies under world/ is expected to give just the rejection
            // line, with no counts at all.
            Installation.Write(index, "[{\"path\":\"world/a.gmt\",\"size\":1,\"sha256\":\"" + other + "\"}]");
            Assert.Equal("MAP_ASSETS rejected path", CrashSupport.CheckMapAssets(env.Client));
        }
    }
    [Fact]
    public void SafeTargetResolvesUnderItsRootAndRefusesEscapes() {
        string root = Path.Combine(Path.GetTempPath(), "zentalix-root");
        // A '/'-separated path resolves to the full root path joined segment by segment.
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "world", "a.dat"), Services.SafeTarget(root, "world/a.dat"));
        // Each case must throw: parent steps with either separator, a rooted path, a
        // drive-relative path, a doubled separator that leaves an empty segment, and the empty
        // path.
        foreach (string path in new[] { "../a.dat", "world/../../a.dat", "world\\..\\..\\a.dat", "/etc/passwd", "C:a.dat", "world//a.dat", "" })
            Assert.Throws<InvalidDataException>(() => Services.SafeTarget(root, path));
    }
}
}
