/*
 * These checks test client-side rules through their inputs and outputs: which login addresses are
 * accepted, how an assertion is taken from a URL fragment, how direct-app paths are filtered, how
 * traffic figures are formatted, and when a failed poll leaves the tunnel up.
 */
using System;
using System.IO;
using Cydavio;
using Xunit;

public class RuleTests {
 [Fact] public void LoginFilterAndAssertionAcceptOnlyThePortal(){
  Assert.True(Security.LoginAllowed(Product.Login));Assert.True(Security.LoginAllowed(Product.Api+"/me"));Assert.True(Security.LoginAllowed("https://www.vpn-portal.example/vpn"));
  // Plain http, an explicit port, user info in the authority, another subdomain and the bare
  // parent domain are all refused.
  foreach(var url in new[]{"http://vpn-portal.example/vpn","https://vpn-portal.example:8443/vpn","https://a@vpn-portal.example/vpn","https://sso.vpn-portal.example/vpn","https://portal.example/vpn"}) Assert.False(Security.LoginAllowed(url),url);
  // The fragment value is percent-decoded, so "a%20b" gives "a b". The www host, another path, a
  // repeated assertion key and an empty value all give null.
  Assert.Equal("a b",Security.Assertion("https://vpn-portal.example/cydavio/sso#state=1&assertion=a%20b"));
  Assert.Null(Security.Assertion("https://www.vpn-portal.example/cydavio/sso#assertion=x"));
  Assert.Null(Security.Assertion("https://vpn-portal.example/cydavio/other#assertion=x"));
  Assert.Null(Security.Assertion("https://vpn-portal.example/cydavio/sso#assertion=x&assertion=y"));
  Assert.Null(Security.Assertion("https://vpn-portal.example/cydavio/sso#assertion="));
 }

 [Fact] public void DirectAppsKeepOnlyExistingExecutablesOnce(){
  var dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
  string app=Path.Combine(dir,"app.exe"),text=Path.Combine(dir,"notes.txt"),comma=Path.Combine(dir,"a,b.exe");
  File.WriteAllText(app,"");File.WriteAllText(text,"");File.WriteAllText(comma,"");
  // Only the existing .exe is kept, and only once. Blank, null, non-.exe, missing, repeated and
  // comma-containing paths are all dropped.
  Assert.Equal(new[]{app},WindowsAppBypass.Normalize(new[]{app,"  ",text,comma,Path.Combine(dir,"gone.exe"),app,null}));
  Assert.Equal(new[]{app},WindowsAppBypass.FromWire(new object[]{app}));
  // FromWire accepts only an array, so a bare string or null gives an empty result. With the flag
  // false, EffectivePaths is empty.
  Assert.Empty(WindowsAppBypass.FromWire(app));Assert.Empty(WindowsAppBypass.FromWire(null));
  Assert.Empty(WindowsAppBypass.EffectivePaths(false,new[]{app}));
 }

 [Fact] public void TrafficDisplayUsesDecimalRatesAndBinarySizes(){
  // With 9 and then 5, the delta is 4. A counter that went down (5 after 9) gives 0.
  Assert.Equal(0,TrafficDisplay.Delta(5,9));Assert.Equal(4,TrafficDisplay.Delta(9,5));
  // 12500 bytes in 1 second is 100000 bits/s, which is 100 Kbps. 250000 bytes over 2 seconds is
  // 1000000 bits/s, which is 1 Mbps. Zero seconds gives 0 Kbps.
  Assert.Equal("100 Kbps",TrafficDisplay.Rate(12500,1));Assert.Equal("1 Mbps",TrafficDisplay.Rate(250000,2));Assert.Equal("0 Kbps",TrafficDisplay.Rate(100,0));
  // Sizes step by 1024: 1536 gives 1.5 KB, and gigabytes show two decimals.
  Assert.Equal("0 B",TrafficDisplay.Bytes(-1));Assert.Equal("1.5 KB",TrafficDisplay.Bytes(1536));Assert.Equal("2.0 MB",TrafficDisplay.Bytes(2097152));Assert.Equal("1.00 GB",TrafficDisplay.Bytes(1073741824));
 }

 [Fact] public void PollKeepsTheTunnelOnlyForTransientServiceStatusFailures(){
  // The tunnel is kept only for "service-status" with the flag true and a timeout or end-of-stream
  // failure.
  Assert.True(PollFailurePolicy.PreserveTunnel("service-status",new TimeoutException(),true));
  Assert.True(PollFailurePolicy.PreserveTunnel("service-status",new EndOfStreamException(),true));
  Assert.False(PollFailurePolicy.PreserveTunnel("service-status",new IOException(),false));
  Assert.False(PollFailurePolicy.PreserveTunnel("account-proof",new IOException(),true));
  Assert.False(PollFailurePolicy.PreserveTunnel("service-status",new InvalidOperationException("E_SERVICE_IDENTITY"),true));
 }
}
