/*
 * Describes a game process's window and threads as one line of text. It records whether the main
 * window is hung, plus its process counters and its busiest threads with their start modules. For
 * a hung window it adds the Windows wait chain of the thread that owns the window. Errors are
 * turned into short text markers rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
namespace ZentaLix{
public static class HangProbe{
 /// <summary>
 /// Array elements are marshaled at 280 bytes each, so the fields read here depend on these
 /// offsets.
 /// </summary>
 [StructLayout(LayoutKind.Explicit,Size=280)] struct Node{[FieldOffset(0)] public uint type;[FieldOffset(4)] public uint status;[FieldOffset(8)] public uint pid;[FieldOffset(12)] public uint tid;}
 [DllImport("user32.dll")] static extern bool IsHungAppWindow(IntPtr window);
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
 [DllImport("advapi32.dll",SetLastError=true)] static extern IntPtr OpenThreadWaitChainSession(uint flags,IntPtr callback);
 [DllImport("advapi32.dll")] static extern void CloseThreadWaitChainSession(IntPtr session);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool GetThreadWaitChain(IntPtr session,UIntPtr context,uint flags,uint thread,ref uint count,[Out] Node[] nodes,out bool cycle);
 /// <summary>
 /// Uses the process's own main window.
 /// </summary>
 public static string Inspect(int pid){return Inspect(pid,IntPtr.Zero);}
 internal static string Inspect(int pid,IntPtr knownWindow){
  StringBuilder b=new StringBuilder();
  try{
   using(Process p=Process.GetProcessById(pid)){
    // MainWindowHandle is cached by System.Diagnostics; refresh before reading it.
    p.Refresh();
    // Without a window the thread id stays 0 and hung is false, so no wait chain is taken.
    IntPtr window=knownWindow==IntPtr.Zero?p.MainWindowHandle:knownWindow;uint windowProcess;uint tid=window==IntPtr.Zero?0u:GetWindowThreadProcessId(window,out windowProcess);bool hung=window!=IntPtr.Zero&&IsHungAppWindow(window);
    b.Append("WINDOW pid="+pid+" hwnd="+window.ToInt64()+" tid="+tid+" hung="+hung+" cpu_ms="+(long)p.TotalProcessorTime.TotalMilliseconds+" threads="+p.Threads.Count+" handles="+p.HandleCount+" private="+p.PrivateMemorySize64+" virtual="+p.VirtualMemorySize64+" working="+p.WorkingSet64);
    var threads=p.Threads.Cast<ProcessThread>().ToArray();
    // Takes the four threads with the most CPU time plus the window's thread; Distinct removes it
    // when it is already among the four. A thread whose details fail partway is skipped.
    foreach(ProcessThread t in threads.OrderByDescending(t=>Cpu(t)).Take(4).Concat(threads.Where(t=>t.Id==tid)).Distinct()){try{b.Append(" / THREAD tid="+t.Id+" cpu_ms="+Cpu(t)+" start="+StartModule(p,t)+" state="+t.ThreadState+(t.ThreadState==System.Diagnostics.ThreadState.Wait?" wait="+t.WaitReason:""));}catch{}}
    // Wait chains are gathered only for a hung window with a known owning thread.
    if(hung&&tid!=0)b.Append(" / "+WaitChain(tid));
   }
  }catch(Exception e){b.Append("WINDOW pid="+pid+" "+e.GetType().Name);}
  return b.ToString();
 }
 /// <summary>
 /// Returns -1 when the time cannot be read, which sorts such threads last.
 /// </summary>
 static long Cpu(ProcessThread thread){try{return (long)thread.TotalProcessorTime.TotalMilliseconds;}catch{return -1;}}
 static string StartModule(Process process,ProcessThread thread){
  // Gives the module name and offset, such as base 0x10000000 and start 0x10001234 giving
  // "+0x1234". If no module contains the address, the raw address is returned.
  try{long start=thread.StartAddress.ToInt64();foreach(ProcessModule module in process.Modules){long begin=module.BaseAddress.ToInt64();if(start>=begin&&start<begin+module.ModuleMemorySize)return module.ModuleName+"+0x"+(start-begin).ToString("x");}return "0x"+start.ToString("x");}
  catch{return "unavailable";}
 }
 /// <summary>
 /// The session is opened without a callback, and it is closed in finally on every path after
 /// opening.
 /// </summary>
 public static string WaitChain(uint tid){IntPtr session=OpenThreadWaitChainSession(0,IntPtr.Zero);if(session==IntPtr.Zero)return "WCT error="+Marshal.GetLastWin32Error();
  // The count goes in as the array capacity of 16 and comes back as the number of nodes filled.
  // Pid and tid are printed only for nodes of type 8.
  try{uint count=16;Node[] nodes=new Node[16];bool cycle;if(!GetThreadWaitChain(session,UIntPtr.Zero,7,tid,ref count,nodes,out cycle))return "WCT error="+Marshal.GetLastWin32Error();var b=new StringBuilder("WCT cycle="+cycle);for(int i=0;i<Math.Min(count,16);i++){Node n=nodes[i];b.Append(" [type="+n.type+" status="+n.status);if(n.type==8)b.Append(" pid="+n.pid+" tid="+n.tid);b.Append("]");}return b.ToString();}finally{CloseThreadWaitChainSession(session);}}
}
}
