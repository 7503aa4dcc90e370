/*
 * These tests drive the service side: the Tunnel command handler against an engine file that fails
 * its hash check, wire framing, profile parsing and rule building, TUN start-up waiting, log
 * classification and readiness retries. Conf is the complete profile that most of them start from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cydavio;
using Xunit;

public class ServiceTests {
 /// <summary>
 /// Conf has a comment line, a blank line, both sections, a preshared key, an MTU and all nine
 /// Amnezia keys. PersistentKeepalive is parsed, but Build never reads it.
 /// </summary>
 internal const string Conf="[Interface]\n# this device\nPrivateKey = cHJpdmF0ZQ==\nAddress = 10.8.0.2/32, fd00::2/128\nDNS = 10.8.0.1\nMTU = 1280\nJc = 4\nJmin = 40\nJmax = 70\nS1 = 0\nS2 = 0\nH1 = 1\nH2 = 2\nH3 = 3\nH4 = 4\n\n[Peer]\nPublicKey = cHVibGlj\nPresharedKey = c2hhcmVk\nEndpoint = vpn.example.net:51820\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n";

 [Fact] public void ConnectWithAnUnpinnedEngineEndsDisconnectedWithCoreHash(){
  var dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
  // The file carries the engine's name but holds text, so its hash cannot match.
  File.WriteAllText(Path.Combine(dir,"mihomo.exe"),"not the pinned engine");
  var tunnel=new Tunnel(dir);
  // A header-only profile and an unknown command are refused at once, before any engine work
  // starts.
  Assert.Equal("E_PROFILE",Assert.Throws<InvalidOperationException>(()=>tunnel.Handle("S-1",7,Json.Map("command","connect","profile","[Interface]\n"))).Message);
  Assert.Equal("E_COMMAND",Assert.Throws<InvalidOperationException>(()=>tunnel.Handle("S-1",7,Json.Map("command","restart"))).Message);
  // Connect answers CONNECTING straight away, and the hash failure shows up later through status.
  Assert.Equal("CONNECTING",Json.Str(tunnel.Handle("S-1",7,Json.Map("command","connect","profile",Conf,"global",false,"direct_app_paths",new string[0])),"state"));
  Dictionary<string,object> status=null;
  // Status is polled up to 100 times at 100 ms, giving it about ten seconds to reach DISCONNECTED.
  for(int i=0;i<100;i++){status=tunnel.Handle("S-1",7,Json.Map("command","status"));if(Json.Str(status,"state")=="DISCONNECTED") break;Thread.Sleep(100);}
  Assert.Equal("DISCONNECTED",Json.Str(status,"state"));Assert.Equal("E_CORE_HASH",Json.Str(status,"error"));
  // A stop from a different caller still reports DISCONNECTED.
  Assert.Equal("DISCONNECTED",Json.Str(tunnel.Handle("S-2",8,Json.Map("command","stop")),"state"));
 }

 [Fact] public async Task WireFramesRoundTripAndRefuseBadFrames(){
  var stream=new MemoryStream();
  await Wire.Write(stream,Json.Map("command","connect","profile",Conf,"direct_app_paths",new[]{@"C:\Apps\a.exe"}),CancellationToken.None);
  stream.Position=0;var read=await Wire.Read(stream,CancellationToken.None);
  Assert.Equal(Conf,Json.Str(read,"profile"));Assert.Equal(new object[]{@"C:\Apps\a.exe"},(object[])read["direct_app_paths"]);
  // A length of 0, and 1048577 (one byte over 1 MiB), are both refused before any body is read.
  await Assert.ThrowsAnyAsync<IOException>(()=>Wire.Read(new MemoryStream(BitConverter.GetBytes(0)),CancellationToken.None));
  await Assert.ThrowsAnyAsync<IOException>(()=>Wire.Read(new MemoryStream(BitConverter.GetBytes(1048577)),CancellationToken.None));
  // The header promises 10 bytes but only 4 follow, so the read ends inside the frame.
  var cut=BitConverter.GetBytes(10).Concat(Encoding.UTF8.GetBytes("{\"a\"")).ToArray();
  await Assert.ThrowsAsync<EndOfStreamException>(()=>Wire.Read(new MemoryStream(cut),CancellationToken.None));
 }

 /// <summary>
 /// Each case removes one required part. Dropping the private key line or the endpoint's port
 /// removes a required value directly. Dropping the Peer header files the peer keys under
 /// Interface, so the Peer keys are missing. Replacing the Interface header puts a key line before
 /// any section.
 /// </summary>
 [Theory]
 [InlineData("PrivateKey = cHJpdmF0ZQ==\n","")]
 [InlineData("[Peer]\n","")]
 [InlineData("vpn.example.net:51820","vpn.example.net")]
 [InlineData("[Interface]\n","Address = 10.8.0.3\n")]
 public void ProfileWithoutARequiredPartIsRefused(string part,string replacement){
  Assert.Equal("E_PROFILE",Assert.Throws<InvalidOperationException>(()=>Profile.Parse(Conf.Replace(part,replacement))).Message);
 }

 [Fact] public void SplitBuildOrdersAppThenSplitRulesThenMatch(){
  // The JSON round trip turns the rule list into object[]. "# cn" and "" are dropped, and the
  // network is trimmed.
  var config=Json.Obj(Json.Write(Profile.Build(Conf,new[]{"# cn","","qq.com"},new[]{" 1.0.1.0/24 "},false,true,new[]{@"C:\Apps\a.exe"})));
  Assert.Equal(new object[]{@"PROCESS-PATH,C:\Apps\a.exe,DIRECT","DOMAIN-SUFFIX,oaiusercontent.com,DIRECT","DOMAIN-SUFFIX,qq.com,DIRECT","IP-CIDR,1.0.1.0/24,DIRECT,no-resolve","MATCH,CYDAVIO"},(object[])config["rules"]);
  var proxy=(Dictionary<string,object>)((object[])config["proxies"])[0];
  // The proxy address is the IPv4 one, taken from the two addresses in Conf.
  Assert.Equal("vpn.example.net",proxy["server"]);Assert.Equal(51820,proxy["port"]);Assert.Equal("10.8.0.2",proxy["ip"]);Assert.Equal("c2hhcmVk",proxy["pre-shared-key"]);
  var amnezia=(Dictionary<string,object>)proxy["amnezia-wg-option"];
  // The keys follow the declared order in lower case, and jmax is numeric.
  Assert.Equal(new[]{"jc","jmin","jmax","s1","s2","h1","h2","h3","h4"},amnezia.Keys.ToArray());Assert.Equal(70,amnezia["jmax"]);
  var tun=(Dictionary<string,object>)config["tun"];Assert.Equal(Profile.Adapter,tun["device"]);Assert.True(Json.Bool(tun,"enable"));
  // The profile's DNS server is tagged with the proxy name.
  Assert.Equal(new object[]{"10.8.0.1#CYDAVIO"},(object[])((Dictionary<string,object>)config["dns"])["nameserver"]);
 }

 [Fact] public void GlobalBuildKeepsOnlyAppRulesAndMatch(){
  // Without the round trip, rules is still the List<string>. Removing Jc drops only "jc", because
  // the other eight keys still produce the option.
  var config=Profile.Build(Conf.Replace("Jc = 4\n",""),new[]{"qq.com"},new[]{"1.0.1.0/24"},true,true,new[]{@"C:\Apps\a.exe"});
  Assert.Equal(new[]{@"PROCESS-PATH,C:\Apps\a.exe,DIRECT","MATCH,CYDAVIO"},(List<string>)config["rules"]);
  Assert.False(((Dictionary<string,object>)((Dictionary<string,object>)((object[])config["proxies"])[0])["amnezia-wg-option"]).ContainsKey("jc"));
 }

 [Fact] public async Task TunStartupWaitsForReadyFailsOnLifecycleAndTimesOut(){
  int polls=0;
  // Readiness becomes true on the third poll, and the 1 ms interval keeps the wait short.
  await TunStartup.Wait(()=>++polls==3,()=>"",CancellationToken.None,60,1);Assert.Equal(3,polls);
  // The lifecycle code is checked before readiness, so it surfaces on the first pass.
  Assert.Equal("E_CORE_EXIT",(await Assert.ThrowsAsync<InvalidOperationException>(()=>TunStartup.Wait(()=>false,()=>"E_CORE_EXIT",CancellationToken.None,60,1))).Message);
  // A zero-second limit has already expired after the first not-ready poll.
  Assert.Equal("E_TUN",(await Assert.ThrowsAsync<InvalidOperationException>(()=>TunStartup.Wait(()=>false,()=>"",CancellationToken.None,0,1))).Message);
  await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>TunStartup.Wait(()=>false,()=>"",new CancellationToken(true),60,1));
 }

 [Fact] public void ClassifyNamesOnlyFatalTunFailures(){
  var codes=new[]{"level=error msg=\"Start TUN listening error: configure tun interface: Access is denied.\"","level=fatal msg=\"failed to load wintun.dll\"","level=error msg=\"create wintun adapter failed\""}.Select(TunStartup.Classify).ToArray();
  Assert.Equal(new[]{"E_TUN_LISTEN","E_WINTUN_LOAD","E_TUN_ADAPTER"},codes);Assert.All(codes,c=>Assert.Matches("^E_[A-Z0-9_]{1,60}$",c));
  // This TUN info line has none of the words error, fail or fatal, so it gives "".
  Assert.Equal("",TunStartup.Classify("level=info msg=\"[TUN] Tun adapter listening at: CYDAVIO\""));Assert.Equal("",TunStartup.Classify(null));
 }

 [Fact] public async Task VerifyRetriesProbeTimeoutsAndRethrowsTheLastFailure(){
  int calls=0;
  // Two probe timeouts on an uncancelled token are retried, and the third call succeeds.
  await ConnectionReadiness.Verify(t=>{if(++calls<3) throw new TaskCanceledException();return Task.FromResult(0);},CancellationToken.None,1);Assert.Equal(3,calls);
  // The retry filter is false on attempt 3, so the third exception escapes unchanged.
  calls=0;var last=await Assert.ThrowsAsync<InvalidOperationException>(()=>ConnectionReadiness.Verify(t=>{throw new InvalidOperationException("E_EXIT"+(++calls));},CancellationToken.None,1));
  Assert.Equal("E_EXIT3",last.Message);
  calls=0;var cts=new CancellationTokenSource();
  // The probe cancels the token itself, so the filter fails and no retry happens.
  await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>ConnectionReadiness.Verify(t=>{calls++;cts.Cancel();t.ThrowIfCancellationRequested();return Task.FromResult(0);},cts.Token,1));Assert.Equal(1,calls);
 }
}
