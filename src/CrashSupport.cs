/*
 * Builds a support diagnostic report for this installation, but only when a local request file
 * names its client id and has not expired. Open checks that request, and callers then feed process
 * samples through Observe and ask WindowReportDue whether a hang check is due. Report calls
 * Collect to gather memory samples, network tails, event log entries, engine log lines, asset
 * sizes and hashes, and graphics settings into one text. It then splits that text into numbered
 * chunks and posts them as JSON to the endpoint named in the request. Every public entry point
 * stops working once the request's expiry time passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using SupportAsset = ZentaLix.PatchFile;
namespace ZentaLix
{
 internal sealed class CrashSupportRequest{public string[] client_ids{get;set;}public string[] hang_client_ids{get;set;}public string expires_at{get;set;}public string endpoint{get;set;}}
 public sealed class CrashSupport{
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=32768};
 /// <summary>
 /// Memory holds at most 16 sample lines; Observe drops the oldest when a seventeenth arrives.
 /// </summary>
 readonly LauncherConfig cfg;readonly string clientId,version;readonly Uri endpoint;readonly DateTimeOffset expires;readonly List<string> memory=new List<string>();
 /// <summary>
 /// Set only in Open, from the request's hang_client_ids list.
 /// </summary>
 bool watchWindow;
 /// <summary>
 /// Report pushes nextReport 5 seconds ahead, so calls closer together than that return false. The
 /// first window check waits 45 seconds after construction.
 /// </summary>
 DateTime nextReport=DateTime.MinValue,nextWindowReport=DateTime.UtcNow.AddSeconds(45);
 CrashSupport(LauncherConfig c,string id,string v,Uri url,DateTimeOffset until){cfg=c;clientId=id;version=v;endpoint=url;expires=until;}
 /// <summary>
 /// The installation id must parse as a Guid and is rewritten in "D" form before matching. A
 /// snapshot posts with processCount 0 and states "None", so connected is false. An unparsable
 /// address or a port outside 1 to 65535 sends nothing.
 /// </summary>
 public static bool SnapshotIfRequested(LauncherConfig cfg,string version){Guid id;if(!Guid.TryParse(cfg.Get("INSTALLATION_ID",""),out id))return false;CrashSupport s=Open(cfg,id.ToString("D"),version);if(s==null)return false;IPAddress ip;int port;if(!IPAddress.TryParse(cfg.Get("GAME_IP","203.0.113.23"),out ip)||!int.TryParse(cfg.Get("GAME_PORT","4520"),out port)||port<1||port>65535)return false;return s.Report("launcher_snapshot","",ip,port,0,"None");}
 public static CrashSupport Open(LauncherConfig cfg,string clientId,string version){
  // Request files larger than 4096 bytes are ignored without being read.
  try{string path=Path.Combine(cfg.ClientRoot,"data","crash-support-request.json");if(!File.Exists(path)||new FileInfo(path).Length>4096)return null;CrashSupportRequest request=Json.Deserialize<CrashSupportRequest>(File.ReadAllText(path));DateTimeOffset until;Uri url;
   // Each check must pass or no session is created: the client id is listed (case-insensitive);
   // the expiry is in the future and at most two days ahead, read as UTC when it has no offset;
   // the endpoint has the patch URL's host and exactly the /launcher/diagnostics path with no user
   // info or query; and it uses https, or http to a loopback address. Any exception while reading
   // or parsing also yields null.
   if(request==null||request.client_ids==null||!request.client_ids.Contains(clientId,StringComparer.OrdinalIgnoreCase)||!DateTimeOffset.TryParse(request.expires_at,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out until)||until<=DateTimeOffset.UtcNow||until>DateTimeOffset.UtcNow.AddDays(2)||!Uri.TryCreate(request.endpoint,UriKind.Absolute,out url)||url.Host!=new Uri(cfg.PatchUrl).Host||url.AbsolutePath!="/launcher/diagnostics"||url.UserInfo!=""||url.Query!=""||(url.Scheme!="https"&&!(url.IsLoopback&&url.Scheme=="http")))return null;
   return new CrashSupport(cfg,clientId,version,url,until){watchWindow=request.hang_client_ids!=null&&request.hang_client_ids.Contains(clientId,StringComparer.OrdinalIgnoreCase)};
  }catch{return null;}}
 /// <summary>
 /// A process that has exited or cannot be read throws inside the loop and is skipped; the other
 /// pids are still sampled.
 /// </summary>
 public void Observe(IEnumerable<int> pids){if(DateTimeOffset.UtcNow>=expires)return;foreach(int pid in pids){try{using(Process p=Process.GetProcessById(pid)){memory.Add(DateTime.UtcNow.ToString("o")+" pid="+pid+" private="+p.PrivateMemorySize64+" virtual="+p.VirtualMemorySize64+" working="+p.WorkingSet64+" peak="+p.PeakWorkingSet64+" cpu_ms="+(long)p.TotalProcessorTime.TotalMilliseconds);if(memory.Count>16)memory.RemoveAt(0);}}catch{}}}
 // Window hang checks run only for clients listed in the support request,
 // at most once every 45 seconds while a game process is running.
 public bool WindowReportDue(int processCount){if(!watchWindow||processCount==0||DateTimeOffset.UtcNow>=expires||DateTime.UtcNow<nextWindowReport)return false;nextWindowReport=DateTime.UtcNow.AddSeconds(45);return true;}
 /// <summary>
 /// The throttle is moved forward before any work, so a failed post still blocks retries for 5
 /// seconds. The text is cut into 600-character chunks, at most 16, so anything past 9600
 /// characters is dropped. For example, 2000 characters give parts 0 to 3, and the last part holds
 /// 200 characters. A payload over 32768 UTF-8 bytes is not sent. The post blocks for up to 8
 /// seconds, and any exception returns false.
 /// </summary>
 public bool Report(string reason,string exitCodes,IPAddress ip,int port,int processCount,string states){if(DateTimeOffset.UtcNow>=expires||DateTime.UtcNow<nextReport)return false;nextReport=DateTime.UtcNow.AddSeconds(5);try{string all=Collect(reason);var parts=new List<object>();for(int i=0;i<all.Length && parts.Count<16;i+=600){string chunk="JANGAN_SUPPORT part="+parts.Count+" "+all.Substring(i,Math.Min(600,all.Length-i));parts.Add(new{at=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture),game_process_count=processCount,connected=states.Split(',').Contains("Established"),tcp_states=states,game_exit_codes=exitCodes,server_ip=ip.ToString(),server_port=port,crash_context=chunk});}var request=new{client_id=clientId,launcher_version=version,samples=parts};string json=Json.Serialize(request);if(Encoding.UTF8.GetByteCount(json)>32768)return false;using(HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(8)})using(StringContent body=new StringContent(json,Encoding.UTF8,"application/json"))using(HttpResponseMessage res=http.PostAsync(endpoint,body).GetAwaiter().GetResult())return res.IsSuccessStatusCode;}catch{return false;}}
 public string Collect(string reason){StringBuilder b=new StringBuilder();b.AppendLine("reason="+reason+" client_root="+cfg.ClientRoot+" utc="+DateTime.UtcNow.ToString("o"));b.AppendLine("MEMORY\n"+string.Join("\n",memory.ToArray()));
  // Distinct keeps first-seen order, so reversing it picks the two pids most recently seen for the
  // first time. Samples for pids 10, 11, 10, 12 give 12 and 11.
  string localData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);IEnumerable<string> pids=memory.Select(line=>Regex.Match(line,@"\bpid=(\d+)")).Where(match=>match.Success).Select(match=>match.Groups[1].Value).Distinct().Reverse().Take(2);
  foreach(string pidText in pids){
   // The hang probe runs only for clients listed for window watching.
   if(watchWindow)b.AppendLine(HangProbe.Inspect(int.Parse(pidText,CultureInfo.InvariantCulture)));
   string file=Path.Combine(localData,"JaldeDor","network","HeroNetwork-"+pidText+".jsonl");
   // Only the last 8192 bytes of the file are read, and only the last 1200 characters are kept. A
   // missing or locked file is recorded as the exception type name.
   try{b.AppendLine("NETWORK pid="+pidText+" "+Limit(ReadTail(file,8192),1200));}catch(Exception e){b.AppendLine("NETWORK pid="+pidText+" "+e.GetType().Name);}
  }
  try{b.AppendLine("TCP_FLOWS "+Limit(ReadTail(Path.Combine(localData,"JaldeDor","diagnostics",clientId+"-flows.jsonl"),8192),1200));}catch(Exception e){b.AppendLine("TCP_FLOWS "+e.GetType().Name);}
  // Only the 250 newest Application entries are examined, matched on the low 16 bits of the
  // instance id. All 1000 entries come first, then all 1001 entries. Entries older than two hours
  // and entries whose message cannot be read are skipped; the loop stops after two Hero.exe matches.
  try{using(EventLog log=new EventLog("Application")){int hits=0;EventLogEntry[] recent=log.Entries.Cast<EventLogEntry>().Reverse().Take(250).ToArray();foreach(EventLogEntry entry in recent.Where(e=>(e.InstanceId&0xffff)==1000).Concat(recent.Where(e=>(e.InstanceId&0xffff)==1001))){if(entry.TimeGenerated.ToUniversalTime()<DateTime.UtcNow.AddHours(-2))continue;long id=entry.InstanceId&0xffff;if(id!=1000&&id!=1001)continue;string message;try{message=entry.Message??"";}catch{continue;}if(message.IndexOf("Hero.exe",StringComparison.OrdinalIgnoreCase)<0)continue;b.AppendLine("EVENT "+entry.TimeGenerated.ToUniversalTime().ToString("o")+" id="+id+" "+Limit(message,1000));if(++hits==2)break;}if(hits==0)b.AppendLine("EVENT no Hero.exe 1000/1001 record in last two hours");}}catch(Exception e){b.AppendLine("EVENT "+e.GetType().Name);}
  // Only the last 64 KiB is read, shared so the running game can keep writing. It is decoded with
  // code page 949. Matching lines are reduced to the newest 12 marker lines and the newest 6 asset
  // lines, both kept in file order.
  try{string logFile=Path.Combine(cfg.ClientRoot,"Log.txt");if(File.Exists(logFile)){FileInfo info=new FileInfo(logFile);b.AppendLine("ENGINE_LOG modified="+info.LastWriteTimeUtc.ToString("o")+" bytes="+info.Length);using(FileStream fs=new FileStream(logFile,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete)){long offset=Math.Max(0,fs.Length-65536);fs.Seek(offset,SeekOrigin.Begin);byte[] bytes=new byte[fs.Length-offset];int count=fs.Read(bytes,0,bytes.Length);string text=Encoding.GetEncoding(949).GetString(bytes,0,count);string[] markers={"N3","error","fail","assert","alloc","memory","CGameProc","LoadZone","Load End","Send Server","D3D"};var lines=text.Split('\n').Where(line=>markers.Any(marker=>line.IndexOf(marker,StringComparison.OrdinalIgnoreCase)>=0)).Reverse().Take(12).Reverse();b.AppendLine("ENGINE_LOG "+Limit(string.Join(" / ",lines.ToArray()),1700));var assetLines=text.Split('\n').Where(line=>line.IndexOf("N3",StringComparison.OrdinalIgnoreCase)>=0||line.IndexOf(".uif",StringComparison.OrdinalIgnoreCase)>=0||line.IndexOf(".dxt",StringComparison.OrdinalIgnoreCase)>=0).Reverse().Take(6).Reverse();b.AppendLine("ENGINE_ASSETS "+Limit(string.Join(" / ",assetLines.ToArray()),1000));}}else b.AppendLine("ENGINE_LOG MISSING");}catch(Exception e){b.AppendLine("ENGINE_LOG "+e.GetType().Name);}
  // Produces one summary line. The first malformed, disallowed or escaping entry ends the whole
  // check with a single reason. The declared sizes may total at most 100,000,000 bytes.
  b.AppendLine(CheckMapAssets(cfg.ClientRoot));
  // Each file reports "size:hash" or MISSING. An error on one file records its exception type and
  // does not stop the others.
  foreach(string rel in new[]{"OpenAL32.dll","wrap_oal.dll","Kilos.dll","Hero.exe","data\\HeroNetwork.dll","data\\tb_ZoneTable.tbl","data\\tb_NPCTable.tbl","data\\tb_NPCPositionTable.tbl","data\\tb_DropItem.tbl","data\\tb_StringTable.tbl","data\\tb_ItemTable_Normal.tbl","data\\tb_ItemTable_appearance.tbl","world\\GameMap\\sroj_jangan_continuous.gmt","world\\GameMap\\sroj_jangan_continuous.opd","character\\Chr\\sro1933.n3chr","character\\Chr\\sro1933.n3cskins"}){try{string f=Path.Combine(cfg.ClientRoot,rel.Replace('\\',Path.DirectorySeparatorChar));b.AppendLine("ASSET "+rel+" "+(File.Exists(f)?new FileInfo(f).Length+":"+Services.Hash(f):"MISSING"));}catch(Exception e){b.AppendLine("ASSET "+rel+" "+e.GetType().Name);}}
  // If the settings file cannot be read, the GRAPHIC line is left out entirely.
  try{IniFile ini=new IniFile(cfg.TdhPath);b.AppendLine("GRAPHIC "+string.Join(" ",new[]{"SCREEN_WIDTH","SCREEN_HEIGHT","WINDOW","EFFECT","TEXTURE","CHARSHADOW","MOTIONBLUR","BLOOM","SIGHT"}.Select(key=>key+"="+ini.Get("GRAPHIC",key,"unset"))));}catch{}
  // NUL characters become spaces so the text serializes cleanly.
  return b.ToString().Replace('\0',' ');}
 // Checks the asset index against the client: at most 600 icon, UI or table
 // entries; every path stays under the client root and every file is hashed.
 internal static string CheckMapAssets(string root){try{string indexFile=Path.Combine(root,"data","jangan-map-assets.json");if(!File.Exists(indexFile))return "MAP_ASSETS index unavailable";FileInfo info=new FileInfo(indexFile);if(info.Length>262144)return "MAP_ASSETS index too large";var serializer=new JavaScriptSerializer{MaxJsonLength=262144};SupportAsset[] assets=serializer.Deserialize<SupportAsset[]>(File.ReadAllText(indexFile));if(assets==null||assets.Length>600)return "MAP_ASSETS invalid index";int missing=0,different=0,checkedCount=0;long bytes=0;List<string> examples=new List<string>();string fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;foreach(SupportAsset asset in assets){if(asset==null || string.IsNullOrEmpty(asset.path)||asset.size<0||asset.size>33554432||asset.sha256==null||!Regex.IsMatch(asset.sha256,"^[0-9a-fA-F]{64}$"))return "MAP_ASSETS invalid entry";string rel=asset.path.Replace('\\','/');if(!(rel.StartsWith("icon/",StringComparison.OrdinalIgnoreCase)||rel.StartsWith("ui/",StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(rel,@"^data/tb_[A-Za-z_]+\.tbl$")))return "MAP_ASSETS rejected path";string file=Path.GetFullPath(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)));if(!file.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))return "MAP_ASSETS rejected escape";bytes+=asset.size;if(bytes>100000000)return "MAP_ASSETS byte limit";checkedCount++;if(!File.Exists(file)){missing++;if(examples.Count<8)examples.Add("missing:"+rel);continue;}if(new FileInfo(file).Length!=asset.size||!Services.Hash(file).Equals(asset.sha256,StringComparison.OrdinalIgnoreCase)){different++;if(examples.Count<8)examples.Add("different:"+rel);}}return "MAP_ASSETS checked="+checkedCount+" missing="+missing+" different="+different+" "+string.Join(" ",examples.ToArray());}catch(Exception e){return "MAP_ASSETS "+e.GetType().Name;}}
 /// <summary>
 /// Keeps the end of the string, where the newest log output is. For example, "abcdef" with limit 3
 /// gives "def".
 /// </summary>
 static string Limit(string value,int limit){return value.Length>limit?value.Substring(value.Length-limit):value;}
 // Read only a bounded tail and tolerate the writer having the file open.
 internal static string ReadTail(string path,int maxBytes){using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete)){long start=Math.Max(0,s.Length-maxBytes);s.Seek(start,SeekOrigin.Begin);byte[] bytes=new byte[s.Length-start];int n=s.Read(bytes,0,bytes.Length);return Encoding.UTF8.GetString(bytes,0,n);}}
}
}
