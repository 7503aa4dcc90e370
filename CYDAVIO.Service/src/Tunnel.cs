/*
 * Runs at most one tunnel session at a time for a client identified by a session id and process
 * id, launching an external core process from a generated config and checking that traffic really
 * leaves through it. Handle takes every command under one lock, and a connect starts Journey on a
 * background task that starts the core, waits for the adapter, probes, then probes again every 20
 * seconds. A failed probe in auto mode restarts the core once in global mode. Watchdog must be
 * called periodically to end sessions whose client stopped polling or whose core exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Cydavio {
 public sealed class Tunnel {
  /// <summary>
  /// lease holds the owner's last status call; core and job are always released together in
  /// StopCore, and directory is the current per-launch session folder.
  /// </summary>
  readonly object gate=new object(); readonly string baseDir; Process core; KillJob job; string directory; string owner; uint ownerPid; DateTime lease;
  /// <summary>
  /// nativeFailure is volatile because the core's output callbacks write it without taking gate.
  /// </summary>
  string state="DISCONNECTED"; string error=""; string mode="auto"; CancellationTokenSource run; volatile string nativeFailure="";
  public Tunnel(string baseDir){this.baseDir=baseDir;}
  /// <summary>
  /// Deletes only the two known files in folders matching the session pattern, skipping reparse
  /// points; a folder that still holds anything else is kept, because it is removed only when
  /// empty.
  /// </summary>
  public static void CleanStaleSessions(){Security.PrivateDirectory(Product.DataDir,true);foreach(var candidate in Directory.GetDirectories(Product.DataDir)){if(Regex.IsMatch(Path.GetFileName(candidate),"^session-[a-f0-9]{32}$")&&(File.GetAttributes(candidate)&FileAttributes.ReparsePoint)==0){foreach(var name in new[]{"runtime.json","cache.db"}){var path=Path.Combine(candidate,name);if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0)File.Delete(path);}if(Directory.GetFileSystemEntries(candidate).Length==0)Directory.Delete(candidate,false);}}}
  /// <summary>
  /// A non-owner gets BUSY even for stop, and a second connect while run is set just reports
  /// status. Profile.Parse runs before any state changes, so a bad profile throws to the caller and
  /// leaves the service idle.
  /// </summary>
  public Dictionary<string,object> Handle(string sid,uint pid,Dictionary<string,object> req){lock(gate){var command=Json.Str(req,"command");var isOwner=owner==sid&&ownerPid==pid;if(owner!=null&&!isOwner)return Json.Map("state","BUSY","error","E_OTHER_SESSION","mode","");if(command=="status"){if(isOwner)lease=DateTime.UtcNow;return Status();}if(command=="stop"){StopLocked("client-stop");return Status();}if(command!="connect")throw new InvalidOperationException("E_COMMAND");if(run!=null)return Status();var profile=Json.Str(req,"profile");Profile.Parse(profile);var directApps=WindowsAppBypass.FromWire(req.ContainsKey("direct_app_paths")? req["direct_app_paths"]:null);if(NetworkGuard.Conflict()){error="E_OTHER_VPN";return Status();}owner=sid;ownerPid=pid;lease=DateTime.UtcNow;state="CONNECTING";error="";mode=Json.Bool(req,"global")?"global":"auto";run=new CancellationTokenSource();var token=run.Token;Task.Run(()=>Journey(profile,mode=="global",token,directApps));return Status();}}
  /// <summary>
  /// Mirrors each status to connection-state.json; a failed write is ignored so the reply still
  /// goes out.
  /// </summary>
  Dictionary<string,object> Status(){var r=Json.Map("utc",DateTime.UtcNow.ToString("o"),"state",state,"error",error,"mode",mode,"version",Product.Version);try{File.WriteAllText(Path.Combine(Product.DataDir,"connection-state.json"),Json.Write(r));}catch{}return r;}
  /// <summary>
  /// With the last status at 10:00:00, a check at 10:00:26 gives 26 &gt; 25 and stops the session.
  /// The error is set after StopLocked because StopLocked clears it.
  /// </summary>
  public void Watchdog(){lock(gate){if(owner!=null){if((DateTime.UtcNow-lease).TotalSeconds>25){StopLocked("lease-expired");error="E_CLIENT_GONE";}}if(core!=null&&core.HasExited){StopLocked("core-exit");error="E_CORE_EXIT";}}}
  /// <summary>
  /// Kill waits up to 5 s, and the finally releases the job and process handles even if Kill
  /// throws.
  /// </summary>
  void StopCore(){if(core!=null){try{try{if(!core.HasExited){core.Kill();core.WaitForExit(5000);}}catch{}}finally{if(job!=null){job.Dispose();job=null;}core.Dispose();core=null;}}if(directory!=null){try{if(Directory.Exists(directory)){foreach(var f in Directory.GetFiles(directory))if((File.GetAttributes(f)&FileAttributes.ReparsePoint)==0)File.Delete(f);Directory.Delete(directory,false);}}catch{}directory=null;}}
  /// <summary>
  /// run is cancelled before the core stops, so Journey's catch sees the cancellation and leaves
  /// this reason's state alone.
  /// </summary>
  void StopLocked(string reason="service-stop"){FaultTrace.Record("tunnel-stop",null,reason,true);if(run!=null){run.Cancel();run.Dispose();run=null;}StopCore();owner=null;ownerPid=0;state="DISCONNECTED";error="";}
  public void Stop(){lock(gate)StopLocked();}
  /// <summary>
  /// Checks the token first so a stop made during Journey's awaits cannot relaunch. Pinned hashes
  /// of the binaries and rule lists must match before launch. Comparing core with launched keeps
  /// output from an older process from setting nativeFailure.
  /// </summary>
  void StartCore(string profile,bool global,CancellationToken token,string[] directApps){lock(gate){token.ThrowIfCancellationRequested();StopCore();var executable=Path.Combine(baseDir,"mihomo.exe");if(Security.Hash(executable)!=BuildPins.Engine||Security.Hash(Path.Combine(baseDir,"wintun.dll"))!=BuildPins.Wintun)throw new InvalidOperationException("E_CORE_HASH");foreach(var resource in new[]{new[]{"cn-domains.list",BuildPins.Domains},new[]{"cn-ip.txt",BuildPins.Networks}})if(Security.Hash(Path.Combine(baseDir,resource[0]))!=resource[1])throw new InvalidOperationException("E_RULES_HASH");Security.PrivateDirectory(Product.DataDir,true);directory=Path.Combine(Product.DataDir,"session-"+Guid.NewGuid().ToString("N"));Security.PrivateDirectory(directory,true);var config=Profile.Build(profile,File.ReadAllLines(Path.Combine(baseDir,"cn-domains.list")),File.ReadAllLines(Path.Combine(baseDir,"cn-ip.txt")),global,true,directApps);config["log-level"]="warning";nativeFailure="";var runtime=Path.Combine(directory,"runtime.json");File.WriteAllText(runtime,Json.Write(config),new UTF8Encoding(false));var psi=new ProcessStartInfo(executable,"-d \""+directory+"\" -f \""+runtime+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=baseDir,RedirectStandardOutput=true,RedirectStandardError=true};core=Process.Start(psi);try{job=new KillJob(core);}catch{StopCore();throw;}var launched=core;DataReceivedEventHandler observe=(_,e)=>{var failure=TunStartup.Classify(e.Data);if(failure!=""&&ReferenceEquals(core,launched))nativeFailure=failure;};core.OutputDataReceived+=observe;core.ErrorDataReceived+=observe;core.BeginOutputReadLine();core.BeginErrorReadLine();mode=global?"global":"auto";}}
  /// <summary>
  /// The trace body must contain the line "ip=" plus Product.ExitIp, then the second site must
  /// answer with success; proxy and redirects are off.
  /// </summary>
  static async Task Probe(CancellationToken token){if(!NetworkGuard.OwnAdapter())throw new InvalidOperationException("E_TUN");using(var handler=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false}){using(var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(12)}){http.MaxResponseContentBufferSize=1500000;using(var response=await http.GetAsync("https://www.cloudflare.com/cdn-cgi/trace",token)){response.EnsureSuccessStatusCode();var text=await response.Content.ReadAsStringAsync();if(!text.Split('\n').Any(x=>x.Trim()=="ip="+Product.ExitIp))throw new InvalidOperationException("E_EXIT");}using(var baidu=await http.GetAsync("https://www.baidu.com/",token))baidu.EnsureSuccessStatusCode();}}}
  /// <summary>
  /// fallback starts equal to global, so auto mode gets one restart in global mode. A timeout that
  /// is not a stop maps to E_NETWORK_TIMEOUT, and an E_ code thrown as InvalidOperationException is
  /// kept. Any other failure gives E_NETWORK.
  /// </summary>
  async Task Journey(string profile,bool global,CancellationToken token,string[] directApps){try{bool fallback=global;while(true){StartCore(profile,fallback,token,directApps);await TunStartup.Wait(NetworkGuard.OwnAdapter,Lifecycle,token,60,500);try{await ConnectionReadiness.Verify(Probe,token,1500);}catch{token.ThrowIfCancellationRequested();if(!fallback){fallback=true;continue;}throw;}lock(gate){token.ThrowIfCancellationRequested();state="VERIFIED";error="";}while(true){await Task.Delay(20000,token);try{await ConnectionReadiness.Verify(Probe,token,1500);}catch{token.ThrowIfCancellationRequested();if(!fallback){fallback=true;lock(gate){state="CONNECTING";error="";}break;}throw;}}}}catch(Exception ex){lock(gate)if(!token.IsCancellationRequested){var native=nativeFailure;FaultTrace.Record("journey-failed",ex,"",true);StopLocked("journey-failed");error=ex is OperationCanceledException?"E_NETWORK_TIMEOUT":(ex is InvalidOperationException&&ex.Message.StartsWith("E_")? ex.Message:"E_NETWORK");try{File.WriteAllText(Path.Combine(Product.DataDir,"last-startup-failure.json"),Json.Write(Json.Map("utc",DateTime.UtcNow.ToString("o"),"error",error,"native",native,"version",Product.Version)));}catch{}}}}
  /// <summary>
  /// A non-empty result tells TunStartup.Wait to give up, and a classified output failure takes
  /// precedence over a bare core exit.
  /// </summary>
  string Lifecycle(){lock(gate)return nativeFailure!=""?nativeFailure:core==null||core.HasExited?"E_CORE_EXIT":"";}
 }
}
