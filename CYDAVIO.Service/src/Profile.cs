/*
 * Profile text is split on newlines into a flat case-insensitive map, and any line outside a
 * section, any line without a key, a missing or empty required entry, or an endpoint that will not
 * split into host and port gives E_PROFILE. Build parses the text again and assembles a nested
 * map: one proxy entry, an optional tun block with DNS, and an ordered rule list. Integer settings
 * become longs and other values stay strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cydavio {
/// <summary>
/// Reads the portal's desktop.conf, a WireGuard INI with the AmneziaWG keys, and turns it into the
/// Mihomo config that Tunnel writes as runtime.json. Keys are kept as "Section.Key".
/// </summary>
public static class Profile {
 public const string Adapter="CYDAVIO";
 const string Proxy="CYDAVIO";
 static readonly string[] Required={"Interface.PrivateKey","Interface.Address","Peer.PublicKey","Peer.Endpoint","Peer.AllowedIPs"};
 static readonly string[] Amnezia={"Jc","Jmin","Jmax","S1","S2","H1","H2","H3","H4"};
 public static Dictionary<string,string> Parse(string text){
  // The map ignores case, so a lower-case "publickey" still satisfies Required. A key repeated
  // within a section keeps its last value. host and port exist only to receive Endpoint's out
  // values.
  var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);string section=null,host;int port;
  foreach(var raw in (text??"").Split('\n')){
   // Trim also removes the '\r' left by CRLF text, because the split is on '\n' alone.
   var line=raw.Trim();if(line==""||line.StartsWith("#")) continue;
   if(line.StartsWith("[")&&line.EndsWith("]")){section=line.Substring(1,line.Length-2).Trim();continue;}
   // eq<=0 refuses a line with no '=' and a line that starts with '='. A key line before any
   // header has a null section and is refused as well.
   int eq=line.IndexOf('=');if(section==null||eq<=0) throw new InvalidOperationException("E_PROFILE");
   // The split is at the first '=', so trailing '=' padding in a key value stays part of the
   // value.
   d[section+"."+line.Substring(0,eq).Trim()]=line.Substring(eq+1).Trim();
  }
  if(Required.Any(k=>!d.ContainsKey(k)||d[k]=="")||!Endpoint(d["Peer.Endpoint"],out host,out port)) throw new InvalidOperationException("E_PROFILE");
  return d;
 }
 static bool Endpoint(string value,out string host,out int port){
  // The last colon is used so a bracketed IPv6 endpoint such as "[fd00::1]:51820" gives host
  // "fd00::1". With no colon, colon is -1, host is "" and the check fails.
  int colon=value.LastIndexOf(':');host=colon>0?value.Substring(0,colon).Trim('[',']'):"";
  // NumberStyles.None refuses signs and spaces, and the port must lie between 1 and 65535.
  return int.TryParse(value.Substring(colon+1),NumberStyles.None,CultureInfo.InvariantCulture,out port)&&port>0&&port<65536&&host!="";
 }
 /// <summary>
 /// Rules run in order: the direct apps, then in automatic mode the attachment upload domain and
 /// the CN lists, and last everything else through the tunnel.
 /// </summary>
 public static Dictionary<string,object> Build(string text,string[] domains,string[] networks,bool global,bool tun,string[] directApps){
  var d=Parse(text);string host;int port;Endpoint(d["Peer.Endpoint"],out host,out port);var addresses=List(d["Interface.Address"]).Select(x=>x.Split('/')[0]).ToArray();
  // The first address containing '.' is used, falling back to the first address.
  var proxy=Json.Map("name",Proxy,"type","wireguard","server",host,"port",port,"ip",addresses.FirstOrDefault(x=>x.Contains('.'))??addresses[0],"private-key",d["Interface.PrivateKey"],"public-key",d["Peer.PublicKey"],"allowed-ips",List(d["Peer.AllowedIPs"]),"udp",true);
  if(d.ContainsKey("Peer.PresharedKey")) proxy["pre-shared-key"]=d["Peer.PresharedKey"];
  if(d.ContainsKey("Interface.MTU")) proxy["mtu"]=Value(d["Interface.MTU"]);
  // Keys are lower-cased in the order of the Amnezia array, whatever order the profile used.
  var amnezia=Amnezia.Where(k=>d.ContainsKey("Interface."+k)).ToDictionary(k=>k.ToLowerInvariant(),k=>Value(d["Interface."+k]));
  if(amnezia.Count>0) proxy["amnezia-wg-option"]=amnezia;
  var config=Json.Map("proxies",new object[]{proxy});
  if(tun){
   config["tun"]=Json.Map("enable",true,"device",Adapter,"auto-route",true,"auto-detect-interface",true,"strict-route",true,"dns-hijack",new[]{"any:53"});
   // The profile's DNS servers sit behind the tunnel, so their queries go through the proxy.
   if(d.ContainsKey("Interface.DNS")) config["dns"]=Json.Map("enable",true,"nameserver",List(d["Interface.DNS"]).Select(x=>(x.Contains(':')?"["+x+"]":x)+"#"+Proxy).ToArray());
  }
  // App rules come first, so a listed program goes direct before any domain or network rule is
  // checked.
  var rules=(directApps??new string[0]).Select(x=>"PROCESS-PATH,"+x+",DIRECT").ToList();
  if(!global){
   rules.Add("DOMAIN-SUFFIX,oaiusercontent.com,DIRECT");
   rules.AddRange(Lines(domains).Select(x=>"DOMAIN-SUFFIX,"+x+",DIRECT"));
   rules.AddRange(Lines(networks).Select(x=>"IP-CIDR,"+x+",DIRECT,no-resolve"));
  }
  // The MATCH rule comes last and sends everything left over to the proxy.
  rules.Add("MATCH,"+Proxy);config["rules"]=rules;
  return config;
 }
 static IEnumerable<string> Lines(IEnumerable<string> lines){return lines.Select(x=>x.Trim()).Where(x=>x!=""&&!x.StartsWith("#"));}
 static string[] List(string value){return value.Split(',').Select(x=>x.Trim()).Where(x=>x!="").ToArray();}
 /// <summary>
 /// "1280" becomes 1280L, while "-1" stays a string because NumberStyles.None refuses the sign.
 /// </summary>
 static object Value(string value){long n;return long.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out n)?(object)n:value;}
}
}
