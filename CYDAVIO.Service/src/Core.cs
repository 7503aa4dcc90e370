/*
 * Shared helpers for a Windows VPN client and its companion service: fixed product paths and
 * endpoints, JSON helpers, a size-capped JSONL diagnostics log, traffic formatting, and a per-user
 * encrypted key-value store. Vault saves every change through DPAPI. WindowsAppBypass keeps its
 * selected executables and its on/off switch inside a Vault, and runs each list through Normalize
 * both when saving and when reading. Security creates ACL-locked directories, checks URLs in the
 * sign-in flow, and ties a process id to the installed executables or to the registered service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cydavio {
public static class Product {
 public const string Version="0.1.0-rc19";
 public const string Service="CYDAVIOCandidate1";
 public const string Pipe="CYDAVIOCandidate1.Local";
 public const string Api="https://vpn-portal.example/cydavio/api/v1";
 public const string Login="https://vpn-portal.example/vpn";
 public const string ExitIp="203.0.113.48";
 /// <summary>
 /// InstallDir is under Program Files, DataDir is machine-wide and UserDir is per-user; FaultTrace
 /// chooses between the last two.
 /// </summary>
 public static string InstallDir{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"CYDAVIO Candidate");}}
 public static string DataDir{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CYDAVIO Candidate");}}
 public static string UserDir{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CYDAVIO Candidate");}}
 /// <summary>
 /// True only when the running executable's base directory, with its trailing backslash trimmed,
 /// equals InstallDir ignoring case; a copy run from any other folder reports false.
 /// </summary>
 public static bool Installed{get{return string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'),InstallDir,StringComparison.OrdinalIgnoreCase);}}
}
public static class PollFailurePolicy {
 // Polling must fail closed, except transient local-service IPC failures
 // must not tear down the user's established tunnel.
 public static bool PreserveTunnel(string phase,Exception error,bool active){
  // All three conditions must hold: an active tunnel, the exact phase "service-status", and an IO,
  // timeout or cancellation error. Any other phase or exception type, or an inactive tunnel,
  // returns false, so the caller fails closed.
  return active && phase=="service-status" && (error is IOException || error is System.TimeoutException || error is OperationCanceledException);
 }
}
public static class FaultTrace {
 static readonly object gate=new object();
 /// <summary>
 /// Appends one JSON line per call and swallows every error, so recording can never break the
 /// caller. Only the type names and HRESULTs of the exception and its inner exception are kept,
 /// never their messages.
 /// </summary>
 public static void Record(string phase,Exception error=null,string code="",bool service=false,long elapsed=0){
  try {
   string dir=service?Product.DataDir:Product.UserDir;
   string file=Path.Combine(dir,"diagnostics.jsonl");
   // A code longer than 60 characters, or with characters other than letters, digits, underscore
   // and hyphen, is logged as an empty string rather than rejected.
   string safe=Regex.IsMatch(code,"^[A-Za-z0-9_-]{0,60}$")?code:"";
   string line=Json.Write(Json.Map(
    "utc",DateTime.UtcNow.ToString("o"),
    "version",Product.Version,
    "phase",phase,
    "code",safe,
    "type",error==null?"":error.GetType().FullName,
    "hresult",error==null?0:error.HResult,
    "inner_type",error==null||error.InnerException==null?"":error.InnerException.GetType().FullName,
    "inner_hresult",error==null||error.InnerException==null?0:error.InnerException.HResult,
    "elapsed_ms",elapsed));
   // The lock serializes writers in this process only. Once the file exceeds 262144 bytes (256
   // KiB), it is emptied before the append, so old entries are dropped all at once rather than
   // trimmed.
   lock(gate){
    if(File.Exists(file) && new FileInfo(file).Length>262144) File.WriteAllText(file,"");
    File.AppendAllText(file,line+Environment.NewLine,new UTF8Encoding(false));
   }
  } catch {}
 }
}
public static class TrafficDisplay {
 // Agents re-emit cumulative counters when binding changes. Never display
 // that administrative reset as thousands of terabytes or Petabits/s.
 public static long Delta(long current,long previous){return current<previous?0:current-previous;}
 /// <summary>
 /// Converts bytes to bits per second using decimal units. For example, 12500 bytes in 1 second is
 /// 100000 bit/s and shows as "100 Kbps"; 125000 bytes in 1 second reaches 1000000 and shows as "1
 /// Mbps". Non-positive bytes or seconds give "0 Kbps".
 /// </summary>
 public static string Rate(long bytes,double seconds){
  if(bytes<=0 || seconds<=0)return "0 Kbps";
  double v=bytes*8.0/seconds;
  if(v<1000000.0){double k=v/1000.0;return k.ToString("0.#")+" Kbps";}
  return (v/1000000.0).ToString("0.##")+" Mbps";
 }
 // Applications normally use binary-prefixed storage sizes, consistent with Windows Explorer.
 public static string Bytes(long bytes) {
  // Negative sizes are clamped to zero. Each unit is 1024 times the one before, so 1536 gives "1.5
  // KB" and 1610612736 gives "1.50 GB".
  if(bytes<0) bytes=0;
  if(bytes<1024) return bytes+" B";
  if(bytes<1048576) { double kb=bytes/1024.0; return kb.ToString("0.0")+" KB"; }
  if(bytes<1073741824) { double mb=bytes/1048576.0; return mb.ToString("0.0")+" MB"; }
  double gb=bytes/1073741824.0; return gb.ToString("0.00")+" GB";
 }
}
public static class Json {
 public static string Write(object o){return new JavaScriptSerializer{MaxJsonLength=8000000}.Serialize(o);}
 /// <summary>
 /// Reading caps input at 8000000 characters and nesting at 24 levels. Objects come back as
 /// Dictionary&lt;string,object&gt; and arrays as object[], which Obj and FromWire rely on.
 /// </summary>
 public static object Read(string s){return new JavaScriptSerializer{MaxJsonLength=8000000,RecursionLimit=24}.DeserializeObject(s);}
 /// <summary>
 /// Throws InvalidCastException when the top-level JSON value is not an object.
 /// </summary>
 public static Dictionary<string,object> Obj(string s){return (Dictionary<string,object>)Read(s);}
 /// <summary>
 /// Arguments must alternate a string key and its value. An odd count fails on the missing value,
 /// and a repeated key throws from Dictionary.Add.
 /// </summary>
 public static Dictionary<string,object> Map(params object[] pairs){var o=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)o.Add((string)pairs[i],pairs[i+1]);return o;}
 /// <summary>
 /// A missing key and a null value both read as an empty string.
 /// </summary>
 public static string Str(IDictionary<string,object> d,string k){return d.ContainsKey(k)&&d[k]!=null?Convert.ToString(d[k]):"";}
 /// <summary>
 /// True only for a stored boolean true; the string "true" or the number 1 reads as false.
 /// </summary>
 public static bool Bool(IDictionary<string,object> d,string k){return d.ContainsKey(k)&&d[k] is bool&&(bool)d[k];}
}
// Applications are the normal unit of user intent. Prefer the same Start
// Menu shortcuts used for launching programs; do not execute or invoke them.
public sealed class DirectAppEntry {
 public string Name;
 public string Path;
 public DirectAppEntry(string name,string path){Name=name;Path=path;}
 /// <summary>
 /// Shows the name, two spaces, and the bare file name in parentheses, e.g. "Editor  (editor.exe)".
 /// </summary>
 public override string ToString(){return Name+"  ("+System.IO.Path.GetFileName(Path)+")";}
}
public static class WindowsAppBypass {
 const string VaultKey="direct_app_paths";
 const string EnabledKey="direct_apps_enabled";
 public static string[] Read(Vault vault) {
  // Any failure, including a missing or malformed stored value, gives an empty array. Stored paths
  // are validated again here, so entries whose files have since disappeared drop out.
  try { return FromWire(Json.Read(vault.Get(VaultKey))); } catch { return new string[0]; }
 }
 // Disabled by default. Selecting an application is still useful preparation,
 // but it does not alter routes or change traffic unless explicitly enabled.
 public static bool IsEnabled(Vault vault) { return vault.Get(EnabledKey)=="1"; }
 /// <summary>
 /// Stored as "1" or "0"; IsEnabled treats anything other than "1", including a missing key, as
 /// disabled.
 /// </summary>
 public static void SetEnabled(Vault vault,bool enabled) { vault.Set(EnabledKey,enabled?"1":"0"); }
 public static string[] EffectivePaths(bool enabled,IEnumerable<string> paths) {
  // When disabled, the selection stays stored but none of it is passed on.
  return enabled ? Normalize(paths) : new string[0];
 }
 public static bool CanEditSelection(bool connected,bool busy) { return !busy; }
 public static string[] FromWire(object raw) {
  // A string is itself an IEnumerable of characters, so it is rejected before the enumerable
  // check; otherwise each character would be treated as a path.
  if(raw==null || raw is string) return new string[0];
  var values=raw as IEnumerable; if(values==null) return new string[0];
  return Normalize(values.Cast<object>().Select(x=>Convert.ToString(x)));
 }
 public static void Save(Vault vault,IEnumerable<string> paths) { vault.Set(VaultKey,Json.Write(Normalize(paths))); }
 // Service trust boundary: never trust a complete path string selected by an
 // administrator-capable caller. Preserve explicit user selections, validate
 // each executable path, and bound the set independently of IPC framing.
 public static string[] Normalize(IEnumerable<string> paths) {
  if(paths==null) return new string[0];
  var result=new List<string>();
  foreach(var raw in paths) {
   try {
    // Entries that are blank, longer than 512 characters, or contain a comma, carriage return,
    // line feed or NUL are skipped silently.
    if(string.IsNullOrWhiteSpace(raw) || raw.Length>512 || raw.IndexOfAny(new[]{',', '\r', '\n', '\0'})>=0) continue;
    var path=Path.GetFullPath(raw.Trim());
    // After resolving to a full path, only existing files ending in .exe are kept. GetFullPath
    // failures on malformed input are caught per entry.
    if(!path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
    // Duplicates are compared ignoring case and the first spelling wins. Reading stops once 64
    // paths are collected.
    if(!result.Contains(path,StringComparer.OrdinalIgnoreCase)) result.Add(path);
    if(result.Count==64) break;
   } catch {}
  }
  return result.ToArray();
 }
 /// <summary>
 /// Reads Start Menu shortcut targets through the WScript.Shell COM class with late binding. The
 /// shortcuts are only inspected, never launched. Returns an empty list if that class is not
 /// registered.
 /// </summary>
 public static List<DirectAppEntry> InstalledStartMenuApps() {
  var apps=new Dictionary<string,DirectAppEntry>(StringComparer.OrdinalIgnoreCase);
  var shellType=Type.GetTypeFromProgID("WScript.Shell");
  if(shellType==null) return new List<DirectAppEntry>();
  object shell=null;
  try {
   shell=Activator.CreateInstance(shellType);
   // The per-user Start Menu is scanned before the all-users one, so when both have a shortcut to
   // the same executable, the per-user shortcut's name is kept.
   foreach(var root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)}) {
    var programs=Path.Combine(root,"Programs");
    if(!Directory.Exists(programs)) continue;
    string[] links;
    // An unreadable folder tree skips that whole root rather than stopping the scan.
    try { links=Directory.GetFiles(programs,"*.lnk",SearchOption.AllDirectories); } catch { continue; }
    foreach(var link in links) {
     object shortcut=null;
     try {
      shortcut=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{link});
      var target=Convert.ToString(shortcut.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,shortcut,null));
      // Targets must be existing .exe files without commas or line breaks, which keeps them within
      // what Normalize accepts.
      if(string.IsNullOrWhiteSpace(target) || !target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) || !File.Exists(target) || target.IndexOfAny(new[]{',', '\r', '\n'})>=0) continue;
      var exe=Path.GetFileName(target);
      // Shell and script-host executables are excluded by file name, even when a shortcut points
      // at them.
      if(new[]{"explorer.exe","rundll32.exe","cmd.exe","powershell.exe","wscript.exe","cscript.exe"}.Contains(exe,StringComparer.OrdinalIgnoreCase)) continue;
      var full=Path.GetFullPath(target);
      // Shortcuts that point at the assembly containing this code are left out.
      if(string.Equals(full,typeof(WindowsAppBypass).Assembly.Location,StringComparison.OrdinalIgnoreCase)) continue;
      if(!apps.ContainsKey(full)) apps.Add(full,new DirectAppEntry(Path.GetFileNameWithoutExtension(link),full));
     } catch {
     } finally {
      // Each shortcut COM object is released right after it is read, so a large Start Menu does
      // not build up live references.
      if(shortcut!=null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
     }
    }
   }
  } catch {
  } finally {
   if(shell!=null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
  }
  return apps.Values.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
 }
}
public static class Security {
 /// <summary>
 /// Field order matches the native record that QueryServiceStatusEx fills, and must stay unchanged
 /// for marshalling.
 /// </summary>
 struct ServiceStatus {
  public uint Type,State,Controls,Win32Exit,ServiceExit,Checkpoint,WaitHint,ProcessId,Flags;
 }
 struct ServiceConfig {
  public uint Type,Start,Error;
  public IntPtr Binary,Group;
  public uint Tag;
  public IntPtr Dependencies,Account,Display;
 }
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenSCManager(string machine,string database,uint access);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenService(IntPtr manager,string name,uint access);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool QueryServiceStatusEx(IntPtr service,int level,out ServiceStatus status,int size,out int needed);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryServiceConfig(IntPtr service,IntPtr config,int size,out int needed);
 [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr handle);
 [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,uint pid);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr p,int flags,StringBuilder name,ref int length);
 [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr p);
 [DllImport("kernel32.dll",SetLastError=true)] public static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
 [DllImport("kernel32.dll",SetLastError=true)] public static extern bool GetNamedPipeClientProcessId(IntPtr pipe,out uint pid);
 /// <summary>
 /// Returns the file's SHA-256 as 64 lowercase hex characters; it throws if the file cannot be
 /// opened.
 /// </summary>
 public static string Hash(string path){using(var h=SHA256.Create()) using(var f=File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 public static void PrivateDirectory(string path,bool system){
  Directory.CreateDirectory(path);
  // The reparse-point check runs after creation, so a pre-existing link at this path is refused
  // with E_PATH instead of having its ACL changed.
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("E_PATH");
  var s=new DirectorySecurity(); s.SetAccessRuleProtection(true,false);
  // The ACL inherits nothing from the parent. Administrators own a system directory; otherwise the
  // current user owns it. SYSTEM and Administrators get full control, and the current user is
  // added only for non-system directories. Every rule propagates to child folders and files.
  s.SetOwner(system?new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null):WindowsIdentity.GetCurrent().User);
  var ids=new List<SecurityIdentifier>{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)};
  if(!system) ids.Add(WindowsIdentity.GetCurrent().User);
  foreach(var id in ids) s.AddAccessRule(new FileSystemAccessRule(id,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(path,s);
 }
 /// <summary>
 /// Requires an absolute https URL on port 443 (explicit or default), with no user info, on one of
 /// two fixed host names.
 /// </summary>
 public static bool LoginAllowed(string url){Uri u; return Uri.TryCreate(url,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.Port==443&&u.UserInfo==""&&new[]{"vpn-portal.example","www.vpn-portal.example"}.Contains(u.DnsSafeHost);}
 public static string Assertion(string url){
  // This is stricter than LoginAllowed: the www host is accepted for login pages but never for the
  // assertion callback, and the path must be exactly /cydavio/sso.
  if(!LoginAllowed(url)) return null; Uri u=new Uri(url); if(u.Host!="vpn-portal.example"||u.AbsolutePath!="/cydavio/sso") return null;
  // The assertion travels in the URL fragment; for example, "#state=x&assertion=abc%20d" yields
  // "abc d".
  string f=u.Fragment.TrimStart('#');
  // Exactly one part may start with "assertion="; none or more than one returns null.
  string[] parts=f.Split('&'); string[] matches=parts.Where(x=>x.StartsWith("assertion=",StringComparison.Ordinal)).ToArray(); if(matches.Length!=1) return null;
  // Substring(10) skips the ten-character "assertion=" prefix. An empty value, or one longer than
  // 16000 characters, returns null.
  string a=Uri.UnescapeDataString(matches[0].Substring(10)); if(a.Length<=0||a.Length>16000) return null; return a;
 }
 public static bool IsProductProcess(uint pid,string file){
  // Returns false when the process cannot be opened, for example because it has exited or access
  // is denied.
  IntPtr p=OpenProcess(0x1000,false,pid); if(p==IntPtr.Zero) return false;
  try { int n=32768; var sb=new StringBuilder(n); return QueryFullProcessImageName(p,0,sb,ref n)&&string.Equals(sb.ToString(),Path.Combine(Product.InstallDir,file),StringComparison.OrdinalIgnoreCase); } finally { CloseHandle(p); }
 }
 /// <summary>
 /// True only when the registered service reports the expected state and type for this pid, its
 /// configured binary is the installed service executable, and its account is LocalSystem.
 /// </summary>
 public static bool IsServiceProcess(uint pid){
  IntPtr manager=OpenSCManager(null,null,1); if(manager==IntPtr.Zero) return false;
  IntPtr service=IntPtr.Zero, config=IntPtr.Zero;
  try {
   service=OpenService(manager,Product.Service,0x004|0x001);
   if(service==IntPtr.Zero) return false;
   ServiceStatus st; int n;
   if(!QueryServiceStatusEx(service,0,out st,Marshal.SizeOf(typeof(ServiceStatus)),out n)||st.State!=4||st.ProcessId!=pid||st.Type!=0x10) return false;
   // The first call, with no buffer, only reports the needed size in n. Sizes smaller than the
   // fixed record or above 32768 bytes are refused before any memory is allocated.
   QueryServiceConfig(service,IntPtr.Zero,0,out n); if(n<Marshal.SizeOf(typeof(ServiceConfig))||n>32768) return false;
   config=Marshal.AllocHGlobal(n); if(!QueryServiceConfig(service,config,n,out n)) return false;
   var q=(ServiceConfig)Marshal.PtrToStructure(config,typeof(ServiceConfig));
   // Only quotes at the two ends of the binary path are trimmed, so a configured path followed by
   // arguments does not match.
   return string.Equals(Marshal.PtrToStringUni(q.Binary).Trim('"'),Path.Combine(Product.InstallDir,"CYDAVIO.Service.exe"),StringComparison.OrdinalIgnoreCase) && string.Equals(Marshal.PtrToStringUni(q.Account),"LocalSystem",StringComparison.OrdinalIgnoreCase);
  } finally { if(config!=IntPtr.Zero) Marshal.FreeHGlobal(config); if(service!=IntPtr.Zero) CloseServiceHandle(service); CloseServiceHandle(manager); }
 }
}
/// <summary>
/// Keeps string-keyed values as JSON, encrypted for the current user, in session.bin inside a
/// directory locked by PrivateDirectory.
/// </summary>
public sealed class Vault {
 readonly string path;
 Dictionary<string,object> data;
 public Vault(string directory){
  Security.PrivateDirectory(directory,false);
  path=Path.Combine(directory,"session.bin");
  data=Json.Map();
  if(File.Exists(path)) {
   // A file that cannot be decrypted or parsed makes construction throw E_STORE, instead of
   // starting empty and overwriting that file on the next Set.
   try { data=Json.Obj(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser))); }
   catch { throw new InvalidOperationException("E_STORE"); }
  }
 }
 /// <summary>
 /// Each Set or Remove rewrites the whole file at once; Remove saves even when none of the keys
 /// existed. Get returns "" for missing keys.
 /// </summary>
 public string Get(string k){return Json.Str(data,k);} public void Set(string k,object value){data[k]=value;Save();} public void Remove(params string[] keys){foreach(var k in keys)data.Remove(k);Save();}
 /// <summary>
 /// Writes to session.bin.new first, then swaps it in with File.Replace, or moves it when no file
 /// exists yet. A failed write therefore leaves the previous file in place.
 /// </summary>
 void Save(){ var b=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(data)),null,DataProtectionScope.CurrentUser); string tmp=path+".new"; File.WriteAllBytes(tmp,b); if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
}
/// <summary>
/// The message carries the status code; for example, 404 gives "E_API_404".
/// </summary>
public class ApiError : Exception { public readonly int Status; public ApiError(int status):base("E_API_"+status){Status=status;} }
}
