/*
 * The window that signs the user in, connects and disconnects the tunnel, and shows live status
 * and traffic. Sign-in runs in an embedded WebView2 restricted by Security checks, and the
 * returned assertion is exchanged through ApiClient, with tokens kept in Vault. Connection work
 * goes to a local service through Wire.Request commands "status", "connect" and "stop". A
 * two-second UI timer drives Poll, which confirms the tunnel with the account API. The busy,
 * polling and active flags plus two generation counters keep overlapping async calls from applying
 * stale results. Main parses arguments, allows one instance per session and refuses to run
 * elevated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cydavio {
/// <summary>
/// Holds all UI and connection state in one form; demo mode skips the vault, API client and timers
/// so the layout can be rendered for snapshots.
/// </summary>
public sealed class MainWindow : Form {
 readonly Color navy=Color.FromArgb(6,17,31),muted=Color.FromArgb(168,187,203),accent=Color.FromArgb(77,222,195);
 Label status,detail,traffic,trafficHint,monthlyUsage,account;
 Button action,login,logout,directAppsButton;CheckBox compatibility,bypassEnabled;TableLayoutPanel layout;WebView2 browser;Panel loginPanel;
 /// <summary>
 /// busy covers a ConnectClick in progress, polling blocks overlapping Poll calls, active mirrors a
 /// CONNECTING or VERIFIED service state, proof means the account API confirmed traffic, and
 /// heartbeatInFlight is a 0/1 flag switched with Interlocked.
 /// </summary>
 Vault vault;ApiClient api;System.Windows.Forms.Timer timer;System.Threading.Timer heartbeatTimer;int heartbeatInFlight;bool busy,polling,active,closing,loginPending,exchanging,proof;string device="",currentState="DISCONNECTED";
 /// <summary>
 /// started is Unix seconds sent as the "after" filter for connection checks; the traffic fields
 /// use -1 to mean no baseline yet.
 /// </summary>
 long started,trafficBaseRx=-1,trafficBaseTx=-1,lastTrafficRx=-1,lastTrafficTx=-1;DateTime lastProof,lastTrafficAt=DateTime.MinValue,lastMonthlyUsageAt=DateTime.MinValue;
 /// <summary>
 /// Each generation counter is incremented to invalidate awaits that began earlier; a continuation
 /// compares its captured value and stops on mismatch.
 /// </summary>
 readonly bool demo;int loginGeneration,connectionGeneration;bool monthlyUsagePolling;
 public MainWindow(bool demo=false){
  this.demo=demo;
  if(!demo){vault=new Vault(Product.UserDir);}
  Text="CYDAVIO · Windows 测试版";ClientSize=new Size(500,760);MinimumSize=new Size(480,780);StartPosition=FormStartPosition.CenterScreen;BackColor=navy;ForeColor=Color.White;
  Font=new Font("Microsoft YaHei UI",10);AutoScaleMode=AutoScaleMode.Dpi;
  // If the embedded icon resource is absent the stream is null and the form keeps its default
  // icon.
  using(Stream ico=typeof(MainWindow).Assembly.GetManifestResourceStream("cydavio.ico")){if(ico!=null){Icon=new Icon(ico);}}
  // Each Add call appends one fixed-height row to this single-column layout, so rows appear in
  // call order.
  layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,Padding=new Padding(32,22,32,20),AutoScroll=true};
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Controls.Add(layout);
  var header=new Panel{Dock=DockStyle.Fill};header.Controls.Add(new BrandMark{Size=new Size(42,42),Location=new Point(0,8)});
  var title=Label("CYDAVIO",20,Color.White);title.Dock=DockStyle.None;title.SetBounds(54,4,180,48);header.Controls.Add(title);
  var platform=Label("WINDOWS",8,muted);platform.Dock=DockStyle.Right;platform.Width=90;platform.TextAlign=ContentAlignment.MiddleRight;header.Controls.Add(platform);
  Add(header,64);
  Add(Label("国内直连 · 海外加密连接",10,muted),30);
  var mark=new BrandMark{Dock=DockStyle.Fill,Margin=new Padding(0,16,0,12)};Add(mark,128);
  // The status colour follows its text, turning to the accent colour only for the exact connected
  // string.
  status=Label("未连接",25,Color.White);status.TextAlign=ContentAlignment.MiddleCenter;status.TextChanged+=delegate{status.ForeColor=status.Text=="已连接"?accent:Color.White;};Add(status,52);
  detail=Label("登录后，点击连接即可使用。",10,muted);detail.TextAlign=ContentAlignment.MiddleCenter;detail.AutoEllipsis=false;Add(detail,64);
  monthlyUsage=Label("本月账号累计 VPN 流量：读取中…",10,accent);monthlyUsage.TextAlign=ContentAlignment.MiddleCenter;monthlyUsage.Visible=false;Add(monthlyUsage,36);
  traffic=Label("实时速率  ↓ 0 Kbps   ↑ 0 Kbps\n本次 VPN 流量  ↓ 0 B   ↑ 0 B",11,accent);traffic.TextAlign=ContentAlignment.MiddleCenter;traffic.Visible=false;Add(traffic,58);
  trafficHint=Label("仅统计经过 VPN 的流量；空闲或国内直连时速率可为 0。",8,muted);trafficHint.TextAlign=ContentAlignment.MiddleCenter;trafficHint.Visible=false;Add(trafficHint,30);
  login=Button("登录并开始使用",true);login.Click+=async delegate{await OpenLogin();};
  action=Button("连接",true);action.Click+=async delegate{await ConnectClick();};action.Visible=false;
  var actionRow=new Panel{Dock=DockStyle.Fill};actionRow.Controls.Add(login);actionRow.Controls.Add(action);Add(actionRow,60);
  // Checked is assigned before CheckedChanged is subscribed, so loading the stored value does not
  // write it back; later toggles are saved at once, and while connected the detail line says they
  // apply on the next connection.
  bypassEnabled=new ReadableCheckBox{Text="启用应用绕行",ForeColor=Color.White,Dock=DockStyle.Fill,Height=34,AccessibleName="启用应用绕行总开关"};bypassEnabled.Checked=vault!=null&&WindowsAppBypass.IsEnabled(vault);bypassEnabled.CheckedChanged+=delegate{if(vault!=null){WindowsAppBypass.SetEnabled(vault,bypassEnabled.Checked);detail.Text=active?"应用绕行设置已保存，断开后重新连接生效。":detail.Text;}};Add(bypassEnabled,38);
  Add(Label("开启后仅所选程序直连；关闭时所有程序均不会因应用选择而绕行。设置保存在本机。",8,muted),38);
  directAppsButton=Button("选择绕过 VPN 的应用",false);directAppsButton.Click+=delegate{OpenDirectApps();};Add(directAppsButton,46);
  Add(Label("连接期间也可修改；新设置在下次连接时生效。",8,muted),30);
  account=Label("使用现有 AI TalmeNia 账号",9,muted);account.TextAlign=ContentAlignment.MiddleCenter;Add(account,36);
  var mode=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(14,31,46),Padding=new Padding(16,8,16,8),Margin=new Padding(0,12,0,8)};
  compatibility=new ReadableCheckBox{Text="兼容模式",ForeColor=Color.White,Dock=DockStyle.Top,Height=32,AccessibleName="兼容模式：全部流量通过 VPN"};
  mode.Controls.Add(compatibility);
  var hint=Label("自动模式下，ChatGPT 附件上传直连；兼容模式下全部流量通过 VPN。",9,muted);hint.Dock=DockStyle.Bottom;hint.Height=40;mode.Controls.Add(hint);Add(mode,106);
  Add(Label("默认自动分流 · 连接异常时自动尝试兼容模式",9,muted),32);
  var footer=new Panel{Dock=DockStyle.Fill};
  logout=Button("退出账号",false);logout.Dock=DockStyle.Right;logout.Width=86;logout.Click+=async delegate{await Logout();};footer.Controls.Add(logout);
  var support=new LinkLabel{Text="关于与开源许可",LinkColor=muted,ActiveLinkColor=accent,Dock=DockStyle.Left,Width=155,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Microsoft YaHei UI",9)};
  support.LinkClicked+=(s,e)=>MessageBox.Show(this,"内置 Mihomo（GPL-3.0）与 Wintun；完整源码及第三方许可随测试包提供。\n\n独立测试版，长期稳定性仍待验证。\n\n账号令牌使用 Windows 当前用户加密保护。","CYDAVIO 测试说明");footer.Controls.Add(support);
  Add(footer,42);Add(Label("Windows x64  /  0.1.0-rc19  /  测试版",8,muted),28);
  if(!demo){
   api=new ApiClient(vault);
   RefreshAccount();
   // Ticks on the UI thread every 2000 ms; Poll guards itself against overlapping ticks.
   timer=new System.Windows.Forms.Timer{Interval=2000};timer.Tick+=async delegate{await Poll();};timer.Start();
   // Fires on a thread-pool thread after 2 s and then every 5 s, so Heartbeat must not touch
   // controls.
   heartbeatTimer=new System.Threading.Timer(delegate{Heartbeat();},null,2000,5000);
   FormClosed+=delegate{if(heartbeatTimer!=null){heartbeatTimer.Dispose();}};
  }
  // Cancellation is set before any await because the event only sees e.Cancel until the handler
  // first yields; after the stop request, closing is true and the second Close passes straight
  // through this handler.
  FormClosing+=async delegate(object s,FormClosingEventArgs e){
   if(busy||exchanging){e.Cancel=true;MessageBox.Show(this,"正在完成当前请求，请稍候再关闭。","CYDAVIO");return;}
   if(closing||!active){return;}
   e.Cancel=true;if(MessageBox.Show(this,"关闭 CYDAVIO 将断开 VPN，是否继续？","断开并退出",MessageBoxButtons.YesNo)!=DialogResult.Yes){return;}
   closing=true;try{await Wire.Request(Json.Map("command","stop"));}catch{}
   Close();
  };
  // Bumping loginGeneration makes any pending login continuation stop at its generation checks
  // after the browser is disposed.
  FormClosed+=delegate{loginGeneration++;loginPending=false;if(timer!=null){timer.Dispose();}if(browser!=null){browser.Dispose();}if(api!=null){api.Dispose();}};
 }
 /// <summary>
 /// Builds a fill-docked, fixed-size label that truncates with an ellipsis; callers override
 /// docking or alignment where needed.
 /// </summary>
 Label Label(string text,float size,Color color){return new Label{Text=text,Font=new Font("Microsoft YaHei UI",size),ForeColor=color,AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};}
 Button Button(string text,bool primary){
  var b=new ReadableButton{Text=text,Dock=DockStyle.Fill,Height=44,Margin=new Padding(0,4,0,4),FlatStyle=FlatStyle.Flat,
   BackColor=primary?accent:navy,ForeColor=primary?navy:Color.White,Cursor=Cursors.Hand};
  b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.BorderColor=Color.FromArgb(48,71,88);
  b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(114,235,212):Color.FromArgb(20,41,58);
  b.FlatAppearance.MouseDownBackColor=primary?Color.FromArgb(51,188,164):Color.FromArgb(31,57,75);
  b.Font=new Font("Microsoft YaHei UI",primary?12:9,primary?FontStyle.Bold:FontStyle.Regular);return b;}
 /// <summary>
 /// RowCount++ yields the old count, so the first added control lands in row 0 and each later one
 /// in the next row.
 /// </summary>
 void Add(Control c,int height){int row=layout.RowCount++;layout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));layout.Controls.Add(c,0,row);}
 void RefreshAccount(){
  // Being signed in is judged only by a non-empty refresh token; logout stays disabled while
  // connected or while a connect click is running.
  bool signed=vault.Get("refresh")!="";login.Visible=!signed;action.Visible=signed;monthlyUsage.Visible=signed;logout.Enabled=signed&&!active&&!busy;account.Text=signed?"AI TalmeNia 账号已登录":"使用现有 AI TalmeNia 账号";
  compatibility.Enabled=!active&&!busy;
  if(bypassEnabled!=null){bypassEnabled.Enabled=WindowsAppBypass.CanEditSelection(active,busy);}
  if(directAppsButton!=null){directAppsButton.Enabled=WindowsAppBypass.CanEditSelection(active,busy);directAppsButton.Text="选择绕过 VPN 的应用（"+WindowsAppBypass.Read(vault).Length+"）";}
 }
 void OpenDirectApps(){
  if(demo||vault==null){return;}
  if(!WindowsAppBypass.CanEditSelection(active,busy)){MessageBox.Show(this,"连接设置正在应用，请稍后再修改。","CYDAVIO");return;}
  // Paths are compared case-insensitively; saved paths that are no longer among the Start menu
  // entries are appended below so they remain listed and checked.
  var selected=new HashSet<string>(WindowsAppBypass.Read(vault),StringComparer.OrdinalIgnoreCase);var available=WindowsAppBypass.InstalledStartMenuApps();
  foreach(string path in selected){if(!available.Any(x=>string.Equals(x.Path,path,StringComparison.OrdinalIgnoreCase))){available.Add(new DirectAppEntry(Path.GetFileNameWithoutExtension(path),path));}}
  using(var dialog=new Form{Text="选择绕过 VPN 的应用",StartPosition=FormStartPosition.CenterParent,Size=new Size(620,620),MinimumSize=new Size(520,420),BackColor=navy,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",9),ShowInTaskbar=false})
  using(var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,BackColor=Color.FromArgb(14,31,46),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false})
  using(var note=new Label{Text="仅列出开始菜单中的桌面应用；也可手动添加 .exe。开启‘启用应用绕行’后，所选应用才会直连。选择保存在本机且加密，不上传；连接期间修改将在下次连接时生效。最多 64 个应用。",Dock=DockStyle.Top,Height=68,ForeColor=muted,TextAlign=ContentAlignment.MiddleLeft})
  using(var toolbar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(4)})
  using(var save=Button("保存",true))using(var cancel=Button("取消",false))using(var add=Button("添加程序…",false)){
   save.Width=90;cancel.Width=90;add.Width=110;
   foreach(var item in available){list.Items.Add(item,selected.Contains(item.Path));}
   // Only checked entries are saved, replacing the stored selection; Cancel closes without
   // writing.
   save.Click+=delegate{string[] chosen=list.CheckedItems.Cast<DirectAppEntry>().Select(x=>x.Path).ToArray();WindowsAppBypass.Save(vault,chosen);dialog.DialogResult=DialogResult.OK;dialog.Close();};
   cancel.Click+=delegate{dialog.DialogResult=DialogResult.Cancel;dialog.Close();};
   add.Click+=delegate{using(var pick=new OpenFileDialog{Title="选择已安装应用程序",Filter="应用程序 (*.exe)|*.exe",CheckFileExists=true,Multiselect=false}){
    // A picked file is skipped when an entry with the same path already exists, compared
    // case-insensitively; new entries are added already checked and store the full path.
    if(pick.ShowDialog(dialog)==DialogResult.OK&&!list.Items.Cast<DirectAppEntry>().Any(x=>string.Equals(x.Path,pick.FileName,StringComparison.OrdinalIgnoreCase))){var entry=new DirectAppEntry(Path.GetFileNameWithoutExtension(pick.FileName),Path.GetFullPath(pick.FileName));list.Items.Add(entry,true);}
   }};
   // The fill-docked list is added first so the toolbar and note, added later, claim the bottom
   // and top edges first; RefreshAccount runs after either outcome to update the count shown on
   // the button.
   toolbar.Controls.Add(save);toolbar.Controls.Add(cancel);toolbar.Controls.Add(add);dialog.Controls.Add(list);dialog.Controls.Add(toolbar);dialog.Controls.Add(note);dialog.AcceptButton=save;dialog.CancelButton=cancel;dialog.ShowDialog(this);RefreshAccount();
  }
 }
 /// <summary>
 /// Fire-and-forget; the continuation reads the exception so a faulted refresh is observed and not
 /// raised later.
 /// </summary>
 void StartMonthlyUsageRefresh(){RefreshMonthlyUsage().ContinueWith(t=>{var observed=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
 async Task RefreshMonthlyUsage(){
  // Runs at most once per 60 s and not when signed out or already running; the timestamp is set
  // before the call, so a failure also waits the full 60 s.
  if(demo||vault.Get("refresh")==""||monthlyUsagePolling||(DateTime.UtcNow-lastMonthlyUsageAt).TotalSeconds<60){return;}
  monthlyUsagePolling=true;lastMonthlyUsageAt=DateTime.UtcNow;
  try{
   var response=Json.Obj(await api.Call("/usage",null,true,true));
   // Prefers month_bytes, falls back to period_bytes, and shows 0 when neither key is present.
   long bytes=Convert.ToInt64(response.ContainsKey("month_bytes")?response["month_bytes"]:(response.ContainsKey("period_bytes")?response["period_bytes"]:0));
   monthlyUsage.Text="本月账号累计 VPN 流量（所有设备）："+TrafficDisplay.Bytes(bytes);
  }catch{monthlyUsage.Text="本月账号累计 VPN 流量：暂时无法读取";}
  finally{monthlyUsagePolling=false;}
 }
 /// <summary>
 /// Maps service and API error codes to user messages; any unlisted code, including an empty one,
 /// gets the generic network message.
 /// </summary>
 public static string Friendly(string code){
  switch(code){
   case "E_OTHER_VPN":return "检测到其他隧道的全局路由仍在生效，切换尚未完成。";
   case "E_NETWORK_TIMEOUT":return "网络响应超时，自动重试后仍未成功，请稍后连接。";
   case "E_SERVICE_IDENTITY":return "无法验证本机连接服务，请修复安装后重试。";
   case "E_OTHER_SESSION":return "另一 Windows 会话正在使用 CYDAVIO。";
   case "E_DEVICE_PENDING":return "设备创建结果待确认，请稍后重试；未重复创建设备。";
   case "E_DEVICE_DISABLED":return "本机设备已停用，请在账号设备管理中处理。";
   case "E_DEVICE_DUPLICATE":return "发现重复设备，请联系管理员核对。";
   case "E_API_409":return "设备数量已达套餐上限，请先在网站管理设备。";
   case "E_API_403":return "账号或套餐当前无法使用 VPN，请在网站检查。";
   case "E_API_401":return "登录已过期，请退出账号后重新登录。";
   case "E_CORE_HASH":case "E_RULES_HASH":return "安装文件校验失败，请重新安装官方测试包。";
   case "E_CLIENT_GONE":return "控制窗口响应超时，连接已自动断开。";
   default:return "连接未完成，请检查网络后重试。";
  }}
 async Task OpenLogin(){
  if(active||busy||loginPending){return;}
  // The captured generation is rechecked after each await, so closing or reopening the login
  // abandons this attempt.
  loginPending=true;exchanging=false;int generation=++loginGeneration;login.Enabled=false;status.Text="正在打开安全登录…";
  loginPanel=new Panel{Dock=DockStyle.Fill,BackColor=navy};
  var back=Button("返回 CYDAVIO",false);back.Dock=DockStyle.Top;back.Height=44;back.Click+=delegate{if(!exchanging){CloseLogin();}};
  browser=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=navy};loginPanel.Controls.Add(browser);loginPanel.Controls.Add(back);Controls.Add(loginPanel);loginPanel.BringToFront();
  try{
   // Gives the login browser its own profile folder under the user directory, kept apart from any
   // other browser data.
   string dataDir=Path.Combine(Product.UserDir,"LoginBrowser");Security.PrivateDirectory(dataDir,false);
   var env=await CoreWebView2Environment.CreateAsync(null,dataDir,null);
   if(!loginPending||generation!=loginGeneration){return;}
   await browser.EnsureCoreWebView2Async(env);
   if(!loginPending||generation!=loginGeneration){return;}
   var web=browser.CoreWebView2;
   web.Settings.AreHostObjectsAllowed=false;web.Settings.IsWebMessageEnabled=false;web.Settings.AreDevToolsEnabled=false;web.Settings.AreDefaultContextMenusEnabled=false;
   web.Settings.IsPasswordAutosaveEnabled=false;web.Settings.IsGeneralAutofillEnabled=false;web.Settings.IsStatusBarEnabled=false;
   // The flag is set by Logout, so the first login afterwards wipes the previous profile's cookies
   // and storage, then clears the flag.
   if(vault.Get("clear_browser")=="1"){await web.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);vault.Remove("clear_browser");}
   web.PermissionRequested+=(s,e)=>e.State=CoreWebView2PermissionState.Deny;
   web.DownloadStarting+=(s,e)=>e.Cancel=true;
   web.NewWindowRequested+=(s,e)=>e.Handled=true;
   web.ServerCertificateErrorDetected+=(s,e)=>e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;
   // Both frame navigation and every resource request are checked with Security.LoginAllowed;
   // blocked resources receive an empty 403 response.
   web.FrameNavigationStarting+=(s,e)=>{if(!Security.LoginAllowed(e.Uri)){e.Cancel=true;}};
   web.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);
   web.WebResourceRequested+=(s,e)=>{if(!Security.LoginAllowed(e.Request.Uri)){e.Response=env.CreateWebResourceResponse(new MemoryStream(),403,"Blocked","");}};
   // When Security.Assertion finds a value in the URL, the navigation is cancelled and the value
   // is exchanged for tokens; exchanging blocks re-entry, the back button and closing the window
   // meanwhile.
   web.NavigationStarting+=async delegate(object s,CoreWebView2NavigationStartingEventArgs e){
    string returned=Security.Assertion(e.Uri);
    if(returned!=null){
     e.Cancel=true;if(exchanging||!loginPending||generation!=loginGeneration){return;}
     exchanging=true;back.Enabled=false;
     try{
      await api.Login(returned);CloseLogin();status.Text="登录成功";detail.Text="点击连接即可使用。";RefreshAccount();
     }catch{
      // A failed exchange drops any partial tokens so the window falls back to the signed-out
      // state.
      vault.Remove("access","refresh");CloseLogin();status.Text="登录未完成";detail.Text="请检查网络后重新登录。";RefreshAccount();
     }
    } else if(!Security.LoginAllowed(e.Uri)){e.Cancel=true;detail.Text="已阻止非官方登录跳转。";}
   };
   web.Navigate(Product.Login);
  }catch{
   // A changed generation means the login was already closed or replaced, so no error is shown.
   if(generation!=loginGeneration){return;}CloseLogin();
   status.Text="无法打开登录";detail.Text="请确认已安装 Microsoft Edge WebView2 Runtime，再重试。";
  }
 }
 /// <summary>
 /// Bumping the generation first makes in-flight browser setup and navigation handlers stop at
 /// their checks.
 /// </summary>
 void CloseLogin(){
  loginGeneration++;loginPending=false;exchanging=false;
  if(browser!=null){browser.Dispose();browser=null;}
  if(loginPanel!=null){Controls.Remove(loginPanel);loginPanel.Dispose();loginPanel=null;}
  login.Enabled=true;
 }
 async Task Logout(){
  if(active||busy){return;}
  // Clears tokens, owner and device records and asks for the browser profile to be wiped on the
  // next login; resetting the usage timestamp lets the next sign-in fetch usage at once.
  vault.Remove("access","refresh","owner","device","pending_provision");vault.Set("clear_browser","1");lastMonthlyUsageAt=DateTime.MinValue;monthlyUsage.Text="本月账号累计 VPN 流量：读取中…";RefreshAccount();status.Text="已退出账号";detail.Text="下次连接前请重新登录。";
  await Task.FromResult(0);
 }
 async Task ConnectClick(){
  if(busy){return;}
  // Incrementing connectionGeneration makes any Poll that is awaiting the service discard its
  // result.
  int generation=++connectionGeneration;busy=true;action.Enabled=false;RefreshAccount();
  try{
   // While connected the same button disconnects; the finally block below still clears busy after
   // this early return.
   if(active){
    await Wire.Request(Json.Map("command","stop"));
    active=false;proof=false;ResetTraffic();currentState="DISCONNECTED";status.Text="已断开";detail.Text="需要使用时，再点击连接。";action.Text="连接";return;
   }
   RecordConnectionStage("service-check","");
   if(!Product.Installed){throw new InvalidOperationException("E_INSTALL");}
   var service=await Wire.Request(Json.Map("command","status"));
   if(Json.Str(service,"state")=="BUSY"){throw new InvalidOperationException("E_OTHER_SESSION");}
   // The conflict check runs off the UI thread so the window stays responsive during it.
   bool otherVpn=await Task.Run(()=>NetworkGuard.Conflict());if(otherVpn) throw new InvalidOperationException("E_OTHER_VPN");
   status.Text="正在获取连接信息…";detail.Text="自动检查账号和本机设备。";RecordConnectionStage("account-profile","");
   var prepared=await api.Prepare();
   Profile.Parse(Json.Str(prepared,"profile"));
   // started is set two seconds back, so connections from the same second are included; if now is
   // 5000 s after the epoch, checks send after=4998.
   device=Convert.ToInt32(prepared["id"]).ToString();started=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds-2;proof=false;lastProof=DateTime.MinValue;ResetTraffic();
   RecordConnectionStage("service-connect","");
   // The service receives the profile, the compatibility choice as "global" and the bypass paths
   // from EffectivePaths given the current switch.
   var connection=await Wire.Request(Json.Map("command","connect","profile",prepared["profile"],
    "global",compatibility.Checked,"direct_app_paths",WindowsAppBypass.EffectivePaths(WindowsAppBypass.IsEnabled(vault),WindowsAppBypass.Read(vault))));
   string error=Json.Str(connection,"error");if(error!=""){throw new InvalidOperationException(error);}
   active=true;status.Text="正在连接…";detail.Text="正在验证隧道与实际网络。";action.Text="断开";
  }catch(Exception ex){
   // Only messages beginning with E_ are kept as codes; anything else becomes
   // E_SERVICE_OR_NETWORK, and the code is appended in parentheses to the message.
   string code=ex.Message.StartsWith("E_")?ex.Message:"E_SERVICE_OR_NETWORK";
   RecordConnectionStage("connect-failed",code);
   status.Text="未连接";detail.Text=(code=="E_INSTALL"?"请先运行安装程序，然后从开始菜单打开 CYDAVIO。":code=="E_SERVICE_OR_NETWORK"?"连接服务未就绪或网络异常，请确认已完成安装。":Friendly(code))+"（"+code+"）";
   // Clearing tokens on 401 lets the RefreshAccount in finally show the login button again.
   if(code=="E_API_401"){vault.Remove("access","refresh");}
  }finally{busy=false;action.Enabled=true;RefreshAccount();}
 }
 /// <summary>
 /// Codes not matching the E_ pattern are written as empty; the stage file is overwritten on every
 /// call, the failure file only when a code passed, and any write error is ignored.
 /// </summary>
 void RecordConnectionStage(string stage,string code){try{string safe=Regex.IsMatch(code,"^E_[A-Z0-9_]{1,60}$")?code:"";string payload=Json.Write(Json.Map("utc",DateTime.UtcNow.ToString("o"),"stage",stage,"error",safe,"version",Product.Version));File.WriteAllText(Path.Combine(Product.UserDir,"connection-stage.json"),payload);if(safe!="")File.WriteAllText(Path.Combine(Product.UserDir,"last-connection-failure.json"),payload);}catch{}}
 void ResetTraffic(){
  trafficBaseRx=trafficBaseTx=lastTrafficRx=lastTrafficTx=-1;lastTrafficAt=DateTime.MinValue;
  traffic.Text="实时速率  ↓ 0 Kbps   ↑ 0 Kbps\n本次 VPN 流量  ↓ 0 B   ↑ 0 B";
  traffic.Visible=false;trafficHint.Visible=false;
 }
 void UpdateTraffic(IDictionary<string,object> connection){
  long rx=Convert.ToInt64(connection["rx_bytes"]),tx=Convert.ToInt64(connection["tx_bytes"]);DateTime now=DateTime.UtcNow;
  // The baseline is reset on the first sample or when either counter goes backwards, so totals
  // restart and the first rate is zero over zero elapsed seconds.
  if(trafficBaseRx<0||rx<trafficBaseRx||tx<trafficBaseTx){trafficBaseRx=rx;trafficBaseTx=tx;lastTrafficRx=rx;lastTrafficTx=tx;lastTrafficAt=now;}
  double elapsed=(now-lastTrafficAt).TotalSeconds;long txDelta=TrafficDisplay.Delta(tx,lastTrafficTx),rxDelta=TrafficDisplay.Delta(rx,lastTrafficRx);
  // Rates use the change since the previous sample over its elapsed seconds, totals use the change
  // since the baseline; tx values feed the down arrow and rx values the up arrow.
  traffic.Text="实时速率  ↓ "+TrafficDisplay.Rate(txDelta,elapsed)+"   ↑ "+TrafficDisplay.Rate(rxDelta,elapsed)+"\n本次 VPN 流量  ↓ "+TrafficDisplay.Bytes(TrafficDisplay.Delta(tx,trafficBaseTx))+"   ↑ "+TrafficDisplay.Bytes(TrafficDisplay.Delta(rx,trafficBaseRx));
  traffic.Visible=trafficHint.Visible=true;lastTrafficRx=rx;lastTrafficTx=tx;lastTrafficAt=now;
 }
 async Task Poll(){
  // Skips while another poll runs, a connect click is in progress, a login is open, or the product
  // is not installed.
  if(polling||busy||loginPending||!Product.Installed){return;}
  polling=true;bool fail=false;int generation=connectionGeneration;string stage="service-status";
  try{
   StartMonthlyUsageRefresh();
   var r=await Wire.Request(Json.Map("command","status"));
   // Results are discarded if a connect or disconnect started after this poll captured its
   // generation.
   if(generation!=connectionGeneration||busy){return;}string state=Json.Str(r,"state"),error=Json.Str(r,"error");
   // Plain disconnected states without an error are not recorded, so the stage file keeps the last
   // meaningful state.
   stage="service-state";if(state!="DISCONNECTED"||error!=""){RecordConnectionStage(state,error);}
   if(state=="BUSY"){active=false;status.Text="暂时无法连接";detail.Text=Friendly("E_OTHER_SESSION");return;}
   active=(state=="CONNECTING"||state=="VERIFIED");
   action.Text=active?"断开":"连接";
   if(state=="CONNECTING"){
    proof=false;status.Text="正在连接…";detail.Text=(Json.Str(r,"mode")=="global"?"兼容模式":"自动分流")+" · 正在验证网络";
   } else if(state=="VERIFIED"){
    Dictionary<string,object> c=null;
    // A verified tunnel without a known device id cannot be checked with the account, so it is
    // stopped and reported as E_DEVICE.
    if(device==""){
     await Wire.Request(Json.Map("command","stop"));throw new InvalidOperationException("E_DEVICE");
    }
    // The account check repeats when no proof exists yet or the last one is older than 45 s.
    if(!proof||(DateTime.UtcNow-lastProof).TotalSeconds>45){
     stage="account-proof";
     try{
      c=Json.Obj(await api.Call("/devices/"+device+"/connection?after="+started,null,true,true));
     }catch(Exception proofError){
      FaultTrace.Record(stage,proofError,"",false,0);string apiCode=proofError.Message.StartsWith("E_API_")?proofError.Message:"E_STATUS_QUERY";
      bool transientStatus=proofError is HttpRequestException||proofError is TaskCanceledException||apiCode=="E_API_408"||apiCode=="E_API_429"||apiCode.StartsWith("E_API_5");
      // Timeouts, network errors, 408, 429 and 5xx are tolerated only once proof exists; the
      // tunnel stays up and the next tick retries, otherwise the error escapes to the outer
      // handler.
      if(proof&&transientStatus){RecordConnectionStage("status-query-retry",apiCode);status.Text="连接状态确认中";detail.Text="状态查询暂时失败，保留当前隧道并重试。";return;}
      throw;
     }
     if(generation!=connectionGeneration||busy){return;}
     // The server must report the device connected with positive received and sent bytes;
     // otherwise the tunnel is stopped and E_HANDSHAKE is raised.
     if(!Json.Bool(c,"connected")||Convert.ToInt64(c["rx_bytes"])<=0||Convert.ToInt64(c["tx_bytes"])<=0){await Wire.Request(Json.Map("command","stop"));throw new InvalidOperationException("E_HANDSHAKE");}
     proof=true;lastProof=DateTime.UtcNow;
    }
    // Between proofs the connection is still fetched for traffic figures, and failures here are
    // ignored.
    if(c==null){
     try{
      c=Json.Obj(await api.Call("/devices/"+device+"/connection?after="+started,null,true,true));
     }catch{}
    }
    if(c!=null&&Json.Bool(c,"connected")){try{UpdateTraffic(c);}catch(Exception trafficError){FaultTrace.Record("traffic-display",trafficError,"",false,0);}}
    status.Text="已连接";detail.Text=(Json.Str(r,"mode")=="global"?"兼容模式 · 全部通过 VPN":"自动分流 · 附件上传直连，其余按规则");
   } else {
    // An error shows its message; without one, text and traffic reset only on a transition from a
    // non-disconnected state, so an idle window is not overwritten every tick.
    if(error!=""){status.Text="连接已断开";detail.Text=Friendly(error)+"（"+error+"）";proof=false;ResetTraffic();}
    else if(currentState!="DISCONNECTED"){status.Text="已断开";detail.Text="需要使用时，再点击连接。";proof=false;ResetTraffic();}
   }
   currentState=state;RefreshAccount();
  }catch(Exception ex){
   // PollFailurePolicy decides whether a failure keeps the tunnel; fail is set only when this poll
   // is still current and no connect click is running.
   FaultTrace.Record(stage,ex,"",false,0);if(generation==connectionGeneration&&!busy&&PollFailurePolicy.PreserveTunnel(stage,ex,active)){RecordConnectionStage("service-status-retry","E_LOCAL_STATUS_RETRY");status.Text="本机状态查询重试中";detail.Text="暂时无法读取连接服务状态，保留现有隧道并重试。";return;}if(generation==connectionGeneration&&!busy){RecordConnectionStage("poll-failed",ex.Message.StartsWith("E_")?ex.Message:"E_STATUS_QUERY");}fail=(generation==connectionGeneration&&!busy);
  }finally{
   // On failure polling stays true until the cleanup below finishes, so no new tick overlaps the
   // stop request.
   if(!fail){polling=false;}
  }
  if(fail){
   if(active){try{await Wire.Request(Json.Map("command","stop"));}catch{}}
   active=false;proof=false;ResetTraffic();action.Text="连接";status.Text="连接校验中断";
   detail.Text="无法确认隧道状态，已请求断开；服务失联时会自动清理。";RefreshAccount();
   polling=false;
  }
 }
 void Heartbeat(){
  // Exchange returns the previous value; non-zero means a heartbeat is still in flight, so this
  // tick is skipped.
  if(Interlocked.Exchange(ref heartbeatInFlight,1)!=0){return;}
  Task.Run(async()=>{
   try{await Wire.Request(Json.Map("command","status"));}catch{}
   finally{Interlocked.Exchange(ref heartbeatInFlight,0);}
  });
 }
 /// <summary>
 /// Only in demo mode, fills fixed sample values for "connected" or "error" snapshots; other states
 /// leave the initial layout.
 /// </summary>
 public void PreviewState(string state){
  if(!demo){return;}if(state=="connected"){login.Visible=false;action.Visible=true;action.Text="断开";status.Text="已连接";status.ForeColor=accent;detail.Text="自动分流 · 附件上传直连，其余按规则";traffic.Text="实时速率  ↓ 6.4 Mbps   ↑ 820 Kbps\n本次 VPN 流量  ↓ 128.6 MB   ↑ 18.4 MB";traffic.Visible=trafficHint.Visible=true;account.Text="AI TalmeNia 账号已登录";compatibility.Enabled=false;logout.Enabled=false;}
  if(state=="error"){login.Visible=false;action.Visible=true;status.Text="未连接";detail.Text=Friendly("E_OTHER_VPN")+"（E_OTHER_VPN）";account.Text="AI TalmeNia 账号已登录";}
 }
 /// <summary>
 /// Shows the form, pumps pending messages once so it paints, saves a bitmap of the whole window,
 /// then closes.
 /// </summary>
 public void Snapshot(string output){Show();Application.DoEvents();using(var bmp=new Bitmap(Width,Height))
  {DrawToBitmap(bmp,new Rectangle(0,0,Width,Height));bmp.Save(output);}Close();}
 [STAThread]static void Main(string[] args){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  // Two arguments render the default layout to the given file; three also apply a preview state
  // first.
  if(args.Length==2&&args[0]=="--ui-snapshot"){using(var form=new MainWindow(true)){form.Snapshot(args[1]);}return;}
  if(args.Length==3&&args[0]=="--ui-snapshot"){using(var form=new MainWindow(true)){form.PreviewState(args[2]);form.Snapshot(args[1]);}return;}
  bool autoConnect=args.Length==1&&args[0]=="--connect";
  if(args.Length!=0&&!autoConnect){MessageBox.Show("不支持的启动参数。","CYDAVIO");return;}
  // The Local\ prefix scopes the mutex to the current session; created is false when another
  // instance already holds it.
  bool created;using(var instance=new Mutex(true,@"Local\CYDAVIOCandidate.UI",out created)){
   if(!created){MessageBox.Show("CYDAVIO 已在当前会话中运行。","CYDAVIO");return;}
   var identity=WindowsIdentity.GetCurrent();var principal=new WindowsPrincipal(identity);
   // Refuses to run elevated; the window is expected to run as the normal user.
   if(principal.IsInRole(WindowsBuiltInRole.Administrator)){MessageBox.Show("请正常打开 CYDAVIO，不要选择“以管理员身份运行”。只有安装程序需要管理员授权。","CYDAVIO");return;}
   // With --connect, connecting starts once the window is shown and only if an access token is
   // stored; any startup exception shows a generic message.
   try{using(var window=new MainWindow()){if(autoConnect){window.Shown+=async delegate{if(window.vault.Get("access")!=""){await window.ConnectClick();}};}Application.Run(window);}}
   catch{MessageBox.Show("无法读取本机安全存储或初始化客户端，请联系支持。未输出账号或密钥。","CYDAVIO");}
  }
 }
}
}
