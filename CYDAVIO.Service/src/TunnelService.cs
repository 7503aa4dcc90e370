/*
 * Runs a Windows service that starts a tunnel, checks it each second from a timer and serves local
 * clients over a named pipe. An accept loop hands each connection to its own task, which reads one
 * request, verifies the caller's process and user, passes both to the tunnel and writes one reply.
 * Stopping cancels the shared token, ending the loop, then stops the timer and tunnel.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Cydavio {
public sealed class TunnelService : ServiceBase {
 Tunnel tunnel;
 Timer timer;
 readonly CancellationTokenSource stop=new CancellationTokenSource();
 public TunnelService(){ServiceName=Product.Service;CanStop=true;CanShutdown=true;AutoLog=false;}
 protected override void OnStart(string[] args){
  if(!Product.Installed)throw new InvalidOperationException("Install required");
  Tunnel.CleanStaleSessions();
  tunnel=new Tunnel(AppDomain.CurrentDomain.BaseDirectory);
  // Any exception from the once-a-second check stops the tunnel.
  timer=new Timer(_=>{try{tunnel.Watchdog();}catch{tunnel.Stop();}},null,1000,1000);
  Task.Run(()=>Listen());
 }
 async Task Listen(){
  while(!stop.IsCancellationRequested){
   // The access list drops inherited rules, denies network logons, allows interactive users
   // read/write and LocalSystem full control. If waiting fails the instance is disposed,
   // cancellation ends the loop, and other errors retry after one second.
   try{var sec=new PipeSecurity();sec.SetAccessRuleProtection(true,false);sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid,null),PipeAccessRights.ReadWrite,AccessControlType.Allow));sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));var p=new NamedPipeServerStream(Product.Pipe,PipeDirection.InOut,4,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,65536,65536,sec);try{await p.WaitForConnectionAsync(stop.Token);}catch{p.Dispose();throw;}Dispatch(()=>Client(p));}catch(OperationCanceledException){break;}catch{await Task.Delay(1000);}
  }
 }
 static void Dispatch(Func<Task> action){Task.Run(action);}
 async Task Client(NamedPipeServerStream pipe){
  // The whole exchange has 4.5 seconds; on timeout the pipe is disposed, aborting any pending read
  // or write.
  using(pipe)using(var cts=new CancellationTokenSource(4500)){using(cts.Token.Register(()=>{try{pipe.Dispose();}catch{}}))try{
   var req=await Wire.Read(pipe,cts.Token);uint pid;if(!Security.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pid)||!Security.IsProductProcess(pid,"CYDAVIO.exe"))throw new InvalidOperationException("E_CLIENT_IDENTITY");
   // Impersonation yields the caller's user SID; anonymous, SYSTEM and session-0 callers are
   // rejected, and a failed check only records a fault with no reply.
   string sid=null;pipe.RunAsClient(()=>{using(var id=WindowsIdentity.GetCurrent(true)){if(id!=null&&!id.IsAnonymous&&!id.IsSystem)sid=id.User.Value;}});if(sid==null||Process.GetProcessById((int)pid).SessionId==0)throw new InvalidOperationException("E_CLIENT_IDENTITY");
   var res=tunnel.Handle(sid,pid,req);
   await Wire.Write(pipe,res,cts.Token);
  }catch(Exception e){FaultTrace.Record("pipe-server",e);}}
 }
 /// <summary>
 /// The null checks cover an OnStart that threw before assigning these fields.
 /// </summary>
 protected override void OnStop(){stop.Cancel();if(timer!=null)timer.Dispose();if(tunnel!=null)tunnel.Stop();}
 protected override void OnShutdown(){OnStop();}
 static void Main(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;ServiceBase.Run(new TunnelService());}
}
public static class BuildPins {
 public const string Engine="6ac25fcb26afe8e1bea24b6e6e80805bf884a33232d12e2d78dfa0b6c529ac14";
 public const string Wintun="e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce";
 public const string Domains="830c76239f1860931ec0d412114b4860d8198385969f6e5ebf97192cbee3bb53";
 public const string Networks="45538a68c092110c8de5953580945ecbf03eda916cf6e6c155769edec9452c24";
}
}
