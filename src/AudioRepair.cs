/*
 * Replaces the client's OpenAL32.dll with a bundled copy when a small request file in the client's
 * data folder names this installation and has not expired. Requests that are absent, not for this
 * installation, expired or already applied end in false. A request that is for this installation
 * but carries a wrong path, target or hash, or a bundle that fails verification, throws
 * InvalidDataException. True means the library was actually swapped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZentaLix {
  internal sealed class AudioRepairPayload {
    public string[] client_ids { get; set; }
    public string source { get; set; }
    public string target { get; set; }
    public string sha256 { get; set; }
  }

  internal sealed class AudioRepairRequest {
    public string expires_at { get; set; }
    public AudioRepairPayload audio { get; set; }
  }

  public static class AudioRepair {
    public const string PackagePath="data/audio-runtime/openal-soft-1.25.2-x86.dll";

    public static bool Apply(LauncherConfig cfg) {
      string path=Path.Combine(cfg.ClientRoot,"data","crash-support-request.json");
      // The 4096-byte cap keeps the request read small.
      if (!File.Exists(path) || new FileInfo(path).Length>4096) return false;
      var request=new JavaScriptSerializer().Deserialize<AudioRepairRequest>(File.ReadAllText(path));
      if (request==null || request.audio==null || request.audio.client_ids==null ||
          !request.audio.client_ids.Contains(cfg.Get("INSTALLATION_ID",""), StringComparer.OrdinalIgnoreCase))
        return false;
      DateTimeOffset expiry;
      // AssumeUniversal reads a time without an offset as UTC, and an unparsable or past time
      // returns false without throwing.
      if (!DateTimeOffset.TryParse(request.expires_at, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out expiry) || expiry<=DateTimeOffset.UtcNow)
        return false;
      AudioRepairPayload instruction=request.audio;
      // Only the single fixed package path and target are accepted, and the hash must be 64 hex
      // digits, the length of a SHA-256 hex digest.
      if (instruction.source != PackagePath || instruction.target!="OpenAL32.dll" ||
          !Regex.IsMatch(instruction.sha256 ?? "", "^[a-fA-F0-9]{64}$"))
        throw new InvalidDataException("Ses duzeltme paketi gecersiz.");
      string source=Services.SafeTarget(cfg.ClientRoot,instruction.source);
      string target=Services.SafeTarget(cfg.ClientRoot,instruction.target);
      if (!File.Exists(source) ||
          !Services.Hash(source).Equals(instruction.sha256,StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Ses dosyasi dogrulanamadi.");
      byte[] runtime=File.ReadAllBytes(source);
      // At least 64 bytes guarantee that the four bytes read at 0x3c exist.
      if (runtime.Length<64)
        throw new InvalidDataException("Ses kutuphanesi gecersiz.");
      int offset=BitConverter.ToInt32(runtime,0x3c);
      // The file must start with the MZ signature and hold, at the stored offset, the PE signature
      // followed by the x86 machine type. The upper bound keeps offset+6 inside the buffer; for
      // example, a 1000-byte file allows offsets 64 to 976.
      if (runtime[0]!=0x4d || runtime[1]!=0x5a ||
          offset<64 || offset>runtime.Length-24 ||
          BitConverter.ToUInt32(runtime,offset)!=0x00004550 ||
          BitConverter.ToUInt16(runtime,offset+4)!=0x014c)
        throw new InvalidDataException("Ses kutuphanesi Hero x86 ile uyumlu degil.");
      // A target already holding the verified hash needs no change.
      if (File.Exists(target) &&
          Services.Hash(target).Equals(instruction.sha256,StringComparison.OrdinalIgnoreCase))
        return false;
      string first=target+".before-jangan-audio.bak";
      // This backup is made only once, so it keeps the earliest replaced library across repeated
      // repairs, while AtomicInstall's .audio-previous.bak holds only the latest one.
      if (File.Exists(target) && !File.Exists(first)) File.Copy(target,first);
      string temporary=target+".audio-update.tmp";
      File.Copy(source,temporary,true);
      IniFile.AtomicInstall(temporary,target,target+".audio-previous.bak");
      return true;
    }
  }
}
