using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cydavio {
public static class NetworkGuard {
 /// <summary>
 /// Another VPN is active when an adapter that is up, not ours and of a virtual type (Wintun,
 /// WireGuard and TAP report Ppp, Tunnel or Unknown) holds an IPv4 default gateway.
 /// </summary>
 public static bool Conflict(){
  return NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.OperationalStatus==OperationalStatus.Up&&!Ours(n)&&(n.NetworkInterfaceType==NetworkInterfaceType.Ppp||n.NetworkInterfaceType==NetworkInterfaceType.Tunnel||n.NetworkInterfaceType==NetworkInterfaceType.Unknown)
   &&n.GetIPProperties().GatewayAddresses.Any(g=>g.Address.AddressFamily==AddressFamily.InterNetwork));
 }
 public static bool OwnAdapter(){return NetworkInterface.GetAllNetworkInterfaces().Any(n=>Ours(n)&&n.OperationalStatus==OperationalStatus.Up);}
 static bool Ours(NetworkInterface n){return string.Equals(n.Name,Profile.Adapter,StringComparison.OrdinalIgnoreCase);}
}
/// <summary>
/// A job object with kill-on-job-close that holds the engine, so the engine dies with the service.
/// </summary>
public sealed class KillJob : IDisposable {
 struct Limits {
  public long PerProcessTime,PerJobTime;
  public uint Flags;
  public UIntPtr MinWorkingSet,MaxWorkingSet;
  public uint ActiveProcesses;
  public UIntPtr Affinity;
  public uint Priority,Scheduling;
  public ulong ReadOperations,WriteOperations,OtherOperations,ReadBytes,WriteBytes,OtherBytes;
  public UIntPtr ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory;
 }
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes,string name);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(IntPtr job,int type,ref Limits info,int size);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
 IntPtr handle;
 public KillJob(Process process){
  handle=CreateJobObject(IntPtr.Zero,null);if(handle==IntPtr.Zero) throw new Win32Exception();
  // Class 9 is JobObjectExtendedLimitInformation and 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
  var limits=new Limits{Flags=0x2000};
  if(!SetInformationJobObject(handle,9,ref limits,Marshal.SizeOf(typeof(Limits)))||!AssignProcessToJobObject(handle,process.Handle)){var error=new Win32Exception();Dispose();throw error;}
 }
 public void Dispose(){if(handle!=IntPtr.Zero){Security.CloseHandle(handle);handle=IntPtr.Zero;}}
}
public static class TunStartup {
 /// <summary>
 /// Maps the engine's fatal TUN start failures to a code; every other line, and the null that ends
 /// a stream, gives "".
 /// </summary>
 public static string Classify(string line){
  var l=(line??"").ToLowerInvariant();
  if(!l.Contains("error")&&!l.Contains("fail")&&!l.Contains("fatal")) return "";
  if(l.Contains("wintun")) return l.Contains("load")||l.Contains(".dll")?"E_WINTUN_LOAD":"E_TUN_ADAPTER";
  if(l.Contains("start tun listen")||l.Contains("create tun")||l.Contains("configure tun")) return "E_TUN_LISTEN";
  return "";
 }
 public static async Task Wait(Func<bool> ready,Func<string> lifecycle,CancellationToken token,int seconds,int interval){
  var until=DateTime.UtcNow.AddSeconds(seconds);
  while(true){
   token.ThrowIfCancellationRequested();
   var code=lifecycle();if(code!="") throw new InvalidOperationException(code);
   if(ready()) return;
   if(DateTime.UtcNow>=until) throw new InvalidOperationException("E_TUN");
   await Task.Delay(interval,token);
  }
 }
}
public static class ConnectionReadiness {
 /// <summary>
 /// Three tries with a pause between them; a probe's own timeout is a failure to retry, while a
 /// cancelled token ends it at once. The last failure is rethrown.
 /// </summary>
 public static async Task Verify(Func<CancellationToken,Task> probe,CancellationToken token,int pause){
  for(int attempt=1;;attempt++){
   token.ThrowIfCancellationRequested();
   try{await probe(token);return;}catch when(attempt<3&&!token.IsCancellationRequested){}
   await Task.Delay(pause,token);
  }
 }
}
}
