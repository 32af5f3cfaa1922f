/*
 * Stores launcher settings in a line-based INI file and derives server URLs and client paths from
 * them. IniFile reads the file's lines once when it is constructed. Get and Set work only on that
 * in-memory list, and only Save writes it back, through a temporary file that AtomicInstall swaps
 * in. LauncherConfig keeps its keys in the section-less top of ZentaLix.ini under the resolved base
 * directory. Its properties recompute URLs and paths from those keys on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace ZentaLix {
public sealed class IniFile {
    public readonly string PathName;
    private readonly List<string> lines;
    public IniFile(string path){ PathName=path; lines=File.Exists(path)?File.ReadAllLines(path).ToList():new List<string>(); }
    /// <summary>
    /// Lines before the first header belong to section "", so root keys match an empty section
    /// name. Section and key compare case-insensitively, the first match wins, and a line starting
    /// with '=' is skipped.
    /// </summary>
    public string Get(string section,string key,string fallback){ string current=""; foreach(string raw in lines){ string line=raw.Trim(); if(line.StartsWith("[")&&line.EndsWith("]")){ current=line.Substring(1,line.Length-2); continue;} int pos=line.IndexOf('='); if(pos>0&&string.Equals(current,section,StringComparison.OrdinalIgnoreCase)&&string.Equals(line.Substring(0,pos).Trim(),key,StringComparison.OrdinalIgnoreCase))return line.Substring(pos+1).Trim(); } return fallback; }
    public void Set(string section,string key,string value){
        // A CR or LF in the value would be written out as extra lines on Save, so it is refused
        // before anything changes.
        if(value.IndexOfAny(new[]{'\r','\n'})>=0) throw new InvalidDataException("Invalid INI value");
        string current=""; int insertAt=section=="" ? 0 : -1;
        // insertAt ends one past the last line seen in the target section, header included, so a
        // new key lands at the end of that section. For example, with [a], x=1, [b], setting y in
        // a inserts at index 2, before [b]. An existing key is rewritten in place using the
        // caller's spelling of the key.
        for(int i=0;i<lines.Count;i++){string line=lines[i].Trim(); if(line.StartsWith("[")&&line.EndsWith("]")) current=line.Substring(1,line.Length-2); if(string.Equals(current,section,StringComparison.OrdinalIgnoreCase)){insertAt=i+1;int pos=line.IndexOf('='); if(pos>0&&string.Equals(line.Substring(0,pos).Trim(),key,StringComparison.OrdinalIgnoreCase)){lines[i]=key+"="+value;return;}}}
        // A missing section is appended with its header, and the new key goes right after it.
        if(insertAt<0){lines.Add("["+section+"]");insertAt=lines.Count;}
        lines.Insert(insertAt,key+"="+value);
    }
    /// <summary>
    /// The unique temporary name keeps concurrent saves from sharing a file, and the UTF-8 encoding
    /// is written without a byte order mark.
    /// </summary>
    public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PathName))); string temporary=PathName+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllLines(temporary,lines,new UTF8Encoding(false)); AtomicInstall(temporary,PathName,PathName+".launcher.bak");}
    /// <summary>
    /// File.Replace keeps the old target as the backup and ignores metadata merge errors. Move
    /// covers the first write, when there is no target to replace.
    /// </summary>
    public static void AtomicInstall(string source,string target,string backup){ if(File.Exists(target)) File.Replace(source,target,backup,true); else File.Move(source,target); }
}
public sealed class LauncherConfig {
    public const string ProductionBaseUrl = "https://203.0.113.10:15332";
    public const string ProductionGameIP = "203.0.113.10";
    private readonly IniFile ini;
    public readonly string BaseDir;
    public LauncherConfig(string root){ BaseDir=Path.GetFullPath(root); ini=new IniFile(Path.Combine(BaseDir,"ZentaLix.ini")); }
    public string Get(string name,string fallback){return ini.Get("",name,fallback);}
    public void Set(string name,string value){ini.Set("",name,value);}
    public void Save(){ini.Save();}
    /// <summary>
    /// Trailing slashes are trimmed so the suffixes added below join with exactly one slash.
    /// </summary>
    public string PatchUrl{get{return Get("PATCH_URL",ProductionBaseUrl).TrimEnd('/');}}
    /// <summary>
    /// MANIFEST_URL wins when set. Otherwise a patch URL ending in .json is itself the manifest,
    /// and any other patch URL gets /launcher/manifest appended.
    /// </summary>
    public string ManifestUrl{get{return Get("MANIFEST_URL","")!="" ? Get("MANIFEST_URL","") : (PatchUrl.EndsWith(".json",StringComparison.OrdinalIgnoreCase) ? PatchUrl : PatchUrl+"/launcher/manifest");}}
    /// <summary>
    /// For a .json patch URL, the absolute path replaces the whole path while keeping scheme, host
    /// and port.
    /// </summary>
    public string RegisterUrl{get{ string explicitUrl=Get("REGISTER_URL","").Trim(); if(explicitUrl!="")return explicitUrl; return PatchUrl.EndsWith(".json",StringComparison.OrdinalIgnoreCase)?new Uri(new Uri(PatchUrl),"/hedef/api/v1/register").AbsoluteUri:PatchUrl+"/launcher/register";}}
    /// <summary>
    /// A relative CLIENT_ROOT resolves against BaseDir, and the default "." gives BaseDir itself.
    /// </summary>
    public string ClientRoot{get{return Path.GetFullPath(Path.Combine(BaseDir,Get("CLIENT_ROOT",".")));}}
    public string TdhPath{get{return Path.GetFullPath(Path.Combine(ClientRoot,Get("TDH_FILE","TDH_Launcher.ini")));}}
}
}
