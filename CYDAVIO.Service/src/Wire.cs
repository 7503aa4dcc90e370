using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cydavio {
/// <summary>
/// One message is a 4-byte length and then that many bytes of UTF-8 JSON. A length of 0 or above
/// 1 MiB is refused, and a stream that ends inside a frame is an EndOfStreamException.
/// </summary>
public static class Wire {
 const int Limit=1048576;
 public static async Task<Dictionary<string,object>> Read(Stream stream,CancellationToken token){
  int length=BitConverter.ToInt32(await Fill(stream,4,token),0);
  if(length<=0||length>Limit) throw new IOException("E_FRAME");
  return Json.Obj(Encoding.UTF8.GetString(await Fill(stream,length,token)));
 }
 static async Task<byte[]> Fill(Stream stream,int count,CancellationToken token){
  var buffer=new byte[count];
  for(int at=0;at<count;){int n=await stream.ReadAsync(buffer,at,count-at,token);if(n==0) throw new EndOfStreamException();at+=n;}
  return buffer;
 }
 public static async Task Write(Stream stream,Dictionary<string,object> message,CancellationToken token){
  byte[] body=Encoding.UTF8.GetBytes(Json.Write(message));if(body.Length>Limit) throw new IOException("E_FRAME");
  var frame=new byte[4+body.Length];BitConverter.GetBytes(body.Length).CopyTo(frame,0);body.CopyTo(frame,4);
  await stream.WriteAsync(frame,0,frame.Length,token);await stream.FlushAsync(token);
 }
 /// <summary>
 /// The whole exchange stays under the service's 4.5 second limit. The server end must be the
 /// registered service before anything is written; a pipe closed by the timeout is a TimeoutException.
 /// </summary>
 public static async Task<Dictionary<string,object>> Request(Dictionary<string,object> message){
  using(var cts=new CancellationTokenSource(4000))using(var pipe=new NamedPipeClientStream(".",Product.Pipe,PipeDirection.InOut,PipeOptions.Asynchronous))using(cts.Token.Register(pipe.Dispose)){
   try{
    await pipe.ConnectAsync(2000,cts.Token);
    uint pid;if(!Security.GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pid)||!Security.IsServiceProcess(pid)) throw new InvalidOperationException("E_SERVICE_IDENTITY");
    await Write(pipe,message,cts.Token);return await Read(pipe,cts.Token);
   }catch(ObjectDisposedException) when(cts.IsCancellationRequested){throw new TimeoutException();}
  }
 }
}
}
