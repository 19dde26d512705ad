/*
 * Main window of the client. It keeps the signed-in account in Store, lists nodes from the
 * backend, and connects or disconnects through Engine and Routing. The busy flag, set by SetBusy
 * during long actions, makes every entry point return early, so only one such action runs at a
 * time. A 3-second timer drives Poll, which refreshes nodes silently when the last refresh is at
 * least 10 seconds old, shows traffic from Routing.Stats and checks the device with the backend
 * every third tick. Closing while connected only hides the window to the tray; CloseFromTray sets
 * closing so the window really closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace Allarel {
 sealed class MainForm:Form
 {
  public static readonly Color Background=Color.FromArgb(245,249,246),Ink=Color.FromArgb(18,47,45),Teal=Color.FromArgb(0,132,112),Muted=Color.FromArgb(123,145,137);
  /// <summary>
  /// preview builds a window only for the SavePreview screenshot, skipping all network and engine
  /// work. polling keeps timer ticks from overlapping, and closing lets OnClosing shut down instead
  /// of hiding to the tray.
  /// </summary>
  readonly Api api=new Api();readonly Store store;readonly bool preview;bool busy,polling,closing;
  /// <summary>
  /// Only index 1 means global; any other index, including -1 for no selection, counts as smart.
  /// </summary>
  string SelectedMode{get{return modes.SelectedIndex==1?"global":"smart";}}
  Button account,power,refresh;ComboBox nodes,modes;
  Label status,description,total,speed,handshake,modeHint;
  Timer timer;NotifyIcon tray;int ticks;long lastRx,lastTx;DateTime lastPoll;
  /// <summary>
  /// When signed out, the chained lookups give User 0 and an empty token, which is why other
  /// methods test User against 0 or 1.
  /// </summary>
  int User=>Json.Int(Json.Map(store.Account,"user"),"id");string AccountToken=>Json.Text(store.Account,"token","");
  List<NodeItem> nodeItems=new List<NodeItem>();bool modeLoading;
  /// <summary>
  /// Starting at MinValue makes the first Poll refresh nodes at once. nodeFetching stops a silent
  /// refresh and a manual one from overlapping.
  /// </summary>
  bool nodeFetching;DateTime lastNodesRefresh=DateTime.MinValue;
  public MainForm(bool preview=false){
   this.preview=preview;
   // A null folder lets Store use its default folder under local application data. A preview uses
   // a temp folder so it never reads or writes the real account file.
   store=new Store(preview?Path.Combine(Path.GetTempPath(),"AllarelPreview"):null);
   Text="速达"+(preview?" · 界面预览":"");ClientSize=new Size(440,690);MinimumSize=new Size(456,729);MaximumSize=new Size(456,729);Font=new Font("Microsoft YaHei UI",10);BackColor=Background;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;
   string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"allarel.ico");if(File.Exists(iconPath))Icon=new Icon(iconPath);
   // These sizes replace the ones set a few lines above. Equal minimum and maximum sizes keep the
   // window from being resized.
   ClientSize=new Size(440,770);MinimumSize=new Size(456,809);MaximumSize=new Size(456,809);
   LabelAt("速达",28,24,26,FontStyle.Bold,Ink);LabelAt("WINDOWS  /  0.2.1",285,42,9,FontStyle.Regular,Muted);
   LabelAt("更少设置，更多自在。",30,77,10,FontStyle.Regular,Muted);
   account=MakeButton("注册 / 登录",new Rectangle(28,113,384,42),false);Controls.Add(account);account.Click+=async(s,e)=>await Account();
   status=LabelAt("尚未连接",28,180,20,FontStyle.Bold,Ink);status.Width=384;status.TextAlign=ContentAlignment.MiddleCenter;
   description=LabelAt("登录账号，选择节点即可连接",28,220,10,FontStyle.Regular,Muted);description.Width=384;description.TextAlign=ContentAlignment.MiddleCenter;
   power=new RoundButton{Text="连接",Bounds=new Rectangle(146,264,148,148),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Font=new Font(Font.FontFamily,23,FontStyle.Bold)};Controls.Add(power);power.Click+=async(s,e)=>await Toggle();
   LabelAt("连接节点",28,444,10,FontStyle.Regular,Muted);
   nodes=new ComboBox{Location=new Point(28,473),Size=new Size(292,32),DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.White};Controls.Add(nodes);
   refresh=MakeButton("刷新",new Rectangle(330,470,82,33),false);Controls.Add(refresh);refresh.Click+=async(s,e)=>await RefreshNodes();
   LabelAt("连接模式",28,521,10,FontStyle.Regular,Muted).Width=92;
   modes=new ComboBox{Location=new Point(120,518),Size=new Size(292,32),DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.White};modes.Items.AddRange(new object[]{"智能分流（推荐）","全局连接"});Controls.Add(modes);
   // Any stored value other than global, including no stored value, selects smart.
   modeLoading=true;modes.SelectedIndex=Json.Text(store.Data,"routing_mode","")=="global"?1:0;modeLoading=false;
   modeHint=LabelAt("",28,557,9,FontStyle.Regular,Muted);modeHint.Width=390;UpdateModeHint();
   modes.SelectedIndexChanged+=async(s,e)=>await ChangeMode();
   speed=LabelAt("↓ 0 KB/s                 ↑ 0 KB/s",28,610,16,FontStyle.Regular,Ink);
   total=LabelAt("本次处理流量  ↓ 0 B    ↑ 0 B",28,651,10,FontStyle.Regular,Muted);handshake=LabelAt("等待连接",28,681,10,FontStyle.Regular,Muted);
   var privacy=MakeButton("隐私说明",new Rectangle(28,716,110,29),false);Controls.Add(privacy);privacy.Click+=(s,e)=>Process.Start("https://vpn.example/privacy");
   LabelAt("切换模式将自动重连",252,723,9,FontStyle.Regular,Muted);
   tray=new NotifyIcon{Icon=Icon,Text="速达",Visible=!preview};tray.DoubleClick+=(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();};
   var menu=new ContextMenuStrip();menu.Items.Add("显示速达",null,(s,e)=>{Show();Activate();});menu.Items.Add("断开并退出",null,async(s,e)=>await CloseFromTray());tray.ContextMenuStrip=menu;
   // Poll checks its own flags, so a tick that arrives while an earlier one is still awaiting
   // returns at once.
   timer=new Timer{Interval=3000};timer.Tick+=async(s,e)=>await Poll();
   Shown+=async(s,e)=>{
    UpdateAccount();
    // If Engine.Verify throws, the error is shown and the timer is never started, so no polling
    // happens for the rest of that run. Nodes are loaded only when an account is already saved.
    if(!preview){try{Engine.Verify();if(store.Account!=null) await RefreshNodes(false);timer.Start();}
    catch(Exception ex){MessageBox.Show(this,Friendly(ex),"速达");}}
   };FormClosing+=OnClosing;
  }
  /// <summary>
  /// A primary button has a teal fill with white text; any other button is white with teal text.
  /// Both are flat with no border.
  /// </summary>
  public static Button MakeButton(string text,Rectangle bounds,bool primary){return new Button{Text=text,Bounds=bounds,FlatStyle=FlatStyle.Flat,BackColor=primary?Teal:Color.White,ForeColor=primary?Color.White:Teal,Cursor=Cursors.Hand,FlatAppearance={BorderSize=0}};}
  /// <summary>
  /// Labels of 20pt or larger are 46 px high and smaller ones 30 px. All are 390 px wide unless the
  /// caller changes Width.
  /// </summary>
  Label LabelAt(string text,int x,int y,float size,FontStyle style,Color color){var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(390,size>=20?46:30),Font=new Font(Font.FontFamily,size,style),ForeColor=color};Controls.Add(l);return l;}
  /// <summary>
  /// HttpClient reports a timeout as TaskCanceledException. Any other exception's message is shown
  /// as is, apart from the one word replaced.
  /// </summary>
  public static string Friendly(Exception ex){
   if(ex is TaskCanceledException) return "请求超时，请检查网络后重试。";
   if(ex is HttpRequestException) return "暂时无法连接后台，请检查网络。";
   return ex.Message.Replace("WireGuard","连接组件");
  }
  void UpdateAccount(){account.Text=store.Account==null?"注册 / 登录":"账号："+Json.Text(Json.Map(store.Account,"user"),"username","")+"  ·  退出登录";}
  void SetBusy(bool value){busy=value;power.Enabled=account.Enabled=refresh.Enabled=nodes.Enabled=modes.Enabled=!value;}
  void UpdateModeHint(){modeHint.Text=SelectedMode=="smart"?"微信、抖音及国内站点直连；海外服务走节点。":"外网流量统一走节点，局域网保持直连。";}
  async Task ChangeMode(){
   // The hint updates before the preview check so a preview still shows it. The mode is saved even
   // when not connected, and Engine.Connect picks it up on the next connect.
   if(modeLoading||busy) return;UpdateModeHint();if(preview) return;
   store.Data["routing_mode"]=SelectedMode;store.Save();
   if(User<=0 || !Engine.Running(User)) return;
   SetBusy(true);bool reconnect=false;
   // reconnect becomes true only if the disconnect succeeded. Toggle runs after finally has
   // cleared busy, because Toggle returns early while busy is set.
   try{await Engine.Disconnect(User);reconnect=true;}
   catch(Exception ex){MessageBox.Show(this,Friendly(ex),"模式切换未完成");}
   finally{SetBusy(false);}
   if(reconnect) await Toggle();
  }
  async Task Account()
  {
   if(busy||preview) return;
   if(store.Account!=null)
   {
    if(MessageBox.Show(this,"退出账号并断开当前连接？","速达",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
    SetBusy(true);
    try
    {
     // The tunnel is disconnected before the account is dropped. If this throws, the catch below
     // keeps the account saved.
     await Engine.Disconnect(User);
     // Logout failures are ignored, so a local sign-out still completes when the backend is
     // unreachable or the token has already expired.
     try{await api.Request("client/logout",AccountToken,new Dictionary<string,object>());}catch{}
     store.Data.Remove("account");store.Save();
     // The node list belonged to the old account, so it is emptied.
     nodeItems.Clear();nodes.Items.Clear();
     UpdateAccount();status.Text="已退出登录";power.Text="连接";
    }
    catch(Exception ex){MessageBox.Show(this,Friendly(ex),"速达");}
    finally{SetBusy(false);}
    return;
   }
   using(AuthForm form=new AuthForm(api))
   {
    // Only an OK result saves the backend reply as the account, and the node list is loaded right
    // away for it.
    if(form.ShowDialog(this)==DialogResult.OK)
    {
     store.Data["account"]=form.Result;store.Save();UpdateAccount();
     await RefreshNodes();
    }
   }
  }
  async Task RefreshNodes(bool silent=false)
  {
   // Account's sign-in branch does not set busy, so its call to RefreshNodes after a successful
   // sign-in is not blocked here.
   if(busy||preview||nodeFetching)return;
   // A manual refresh while signed out opens the sign-in dialog instead; a silent one just stops.
   if(store.Account==null){if(!silent)await Account();return;}
   nodeFetching=true;
   // The time is stamped before the request, so even a failed refresh holds off Poll's next silent
   // refresh for 10 seconds.
   lastNodesRefresh=DateTime.UtcNow;
   if(!silent)SetBusy(true);
   // The token is captured before the await, so a reply that arrives after a sign-out, or after a
   // sign-in to another account, can be recognised.
   string token=AccountToken;
   try
   {
    Dictionary<string,object> response=await api.Request("client/nodes",token,null);
    // Such a stale reply is dropped. A silent reply that lands while a user action holds busy is
    // also dropped, so the list does not change under that action.
    if(AccountToken!=token || (busy && silent))return;
    int id=nodes.SelectedItem is NodeItem selected?Json.Int(selected.Data,"id"):0;
    List<NodeItem> items=Json.List(response,"nodes").Select(d=>new NodeItem{Data=d}).ToList();
    lastNodesRefresh=DateTime.UtcNow;
    // An open dropdown is not replaced under the user. This reply is discarded but keeps the fresh
    // time stamp, so the next silent attempt comes 10 seconds later.
    if(nodes.DroppedDown) return;
    nodeItems=items;
    nodes.Items.Clear();foreach(NodeItem node in nodeItems)nodes.Items.Add(node);
    // The first node is selected by default. The loop then moves the selection to the previously
    // chosen id, so if that node has gone the first stays selected.
    if(nodes.Items.Count>0){nodes.SelectedIndex=0;for(int i=0;i<nodeItems.Count;i++)if(Json.Int(nodeItems[i].Data,"id")==id)nodes.SelectedIndex=i;}
    // This runs only on a manual refresh and only while not connected, so the connection text is
    // not overwritten.
    if(!silent && !Engine.Running(User)) description.Text=nodes.Items.Count>0?"选好节点后，点击连接":"暂无节点，请联系管理员";
   }
   catch(ApiException ex)
   {
    if(!silent){
     // A 401 means the backend rejected the token, so the account is removed locally and the
     // button goes back to sign-in.
     if(ex.Status==System.Net.HttpStatusCode.Unauthorized){store.Data.Remove("account");store.Save();UpdateAccount();}
     MessageBox.Show(this,Friendly(ex),"速达");
    }
   }
   catch(Exception ex){if(!silent)MessageBox.Show(this,Friendly(ex),"速达");}
   finally{nodeFetching=false;if(!silent)SetBusy(false);}
  }
  async Task Toggle()
  {
   if(busy||preview) return;
   if(store.Account==null){await Account();return;}
   // The same button both disconnects and connects; Engine's state decides which.
   if(Engine.Running(User))
   {
    SetBusy(true);
    try{await Engine.Disconnect(User);status.Text="已断开";power.Text="连接";description.Text="点击按钮重新连接";speed.Text="↓ 0 KB/s                 ↑ 0 KB/s";}
    catch(Exception ex){MessageBox.Show(this,Friendly(ex),"速达");}
    finally{SetBusy(false);}
    return;
   }
   NodeItem node=nodes.SelectedItem as NodeItem;
   // With no node selected, the list is fetched instead, and the user has to click again.
   if(node==null){await RefreshNodes(false);return;}
   if(!Convert.ToBoolean(node.Data["online"])) {MessageBox.Show(this,"该节点暂不可用，请刷新后重试。","速达");return;}
   SetBusy(true);status.Text="正在连接";description.Text="正在自动准备设备…";
   try
   {
    int id=Json.Int(node.Data,"id");
    // A profile saved by an earlier connect for this account and node supplies the keys.
    Dictionary<string,object> keys=store.Profiles.FirstOrDefault(p=>Json.Int(p,"account_id")==User && Json.Int(p,"node_id")==id);
    if(keys==null)
    {
     // Without a profile, keys left from an earlier unfinished attempt for the same account and
     // node are reused. New keys are saved as pending before the request, so a retry after a
     // failure sends the same public key rather than a new one.
     Dictionary<string,object> pending=Json.Map(store.Data,"pending");
     if(pending==null || Json.Int(pending,"account_id")!=User || Json.Int(pending,"node_id")!=id)
     {
      pending=await Engine.NewKeys();pending["account_id"]=User;pending["node_id"]=id;store.Data["pending"]=pending;store.Save();
     }
     keys=pending;
    }
    // Only the public key is sent; the private key stays in the local profile.
    var created=await api.Request("client/connect",AccountToken,new Dictionary<string,object>{{"node_id",id},{"public_key",Json.Text(keys,"public_key_local","")},{"name","Windows 电脑"}});
    // The backend reply is merged with the local keys and ids and saved. SaveProfile replaces any
    // profile for this account and node and clears pending.
    created["private_key"]=Json.Text(keys,"private_key","");created["public_key_local"]=Json.Text(keys,"public_key_local","");
    created["account_id"]=User;created["node_id"]=id;store.SaveProfile(created);
    description.Text="正在同步节点配置…";
    bool provisioned=false;
    // Up to 25 checks one second apart, about 25 seconds in all, wait for the device to report
    // provisioned. Any state other than active stops the wait at once.
    for(int i=0;i<25;i++)
    {
     Dictionary<string,object> detail=await api.Request("device",Json.Text(created,"token",""),null);
     if(Json.Text(detail,"state","")!="active") throw new IOException("设备已停用，请联系管理员");
     if(Convert.ToBoolean(detail["provisioned"])) {provisioned=true;break;}
     await Task.Delay(1000);
    }
    if(!provisioned) throw new IOException("节点同步稍慢，请稍后再次点击连接");
    // The mode used is whatever is selected at the moment of connecting.
    await Engine.Connect(created,SelectedMode);
    // Resetting these makes Poll's first reading show 0 speed instead of a jump from old totals.
    // ticks at 0 makes that first Poll also check the device.
    lastRx=lastTx=0;lastPoll=DateTime.MinValue;ticks=0;
    status.Text="连接已开启";description.Text="等待服务器握手确认";power.Text="断开";
   }
   catch(Exception ex){status.Text="连接未完成";description.Text="请检查网络或联系管理员";MessageBox.Show(this,Friendly(ex),"速达");}
   finally{SetBusy(false);}
  }
  /// <summary>
  /// For example, 512 gives "512 B", 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
  /// </summary>
  static string Bytes(long n){if(n<1024)return n+" B";if(n<1048576)return (n/1024.0).ToString("0.0")+" KB";return (n/1048576.0).ToString("0.0")+" MB";}
  async Task Poll()
  {
   if(busy||polling||User<1||preview)return;
   if((DateTime.UtcNow-lastNodesRefresh).TotalSeconds>=10)await RefreshNodes(true);
   // The checks are repeated because the silent refresh awaited, and a user action or a sign-out
   // may have started meanwhile.
   if(busy||polling||User<1)return;
   polling=true;bool invalid=false;
   try
   {
    if(!Engine.Running(User))
    {
     status.Text="尚未连接";power.Text="连接";speed.Text="↓ 0 KB/s                 ↑ 0 KB/s";
     return;
    }
    // Engine reports a tunnel but Routing does not. Stats are skipped and the button stays on
    // disconnect.
    if(!Routing.Running(User))
    {
     description.Text="旧版连接仍在运行，请先断开后重新连接";
     power.Text="断开";return;
    }
    var stats=await Routing.Stats();
    // A missing or non-numeric total leaves the value at 0.
    long rx,tx;long.TryParse(Json.Text(stats,"downloadTotal",""),out rx);long.TryParse(Json.Text(stats,"uploadTotal",""),out tx);
    double seconds=lastPoll==DateTime.MinValue?0:(DateTime.UtcNow-lastPoll).TotalSeconds;
    // Example: download rising from 3,000,000 to 3,307,200 over 3 seconds gives 102,400 B/s, shown
    // as 100.0 KB/s. Math.Max keeps a counter that went backwards from showing a negative speed.
    speed.Text="↓ "+Bytes(seconds>0?(long)(Math.Max(0,rx-lastRx)/seconds):0)+"/s       ↑ "+Bytes(seconds>0?(long)(Math.Max(0,tx-lastTx)/seconds):0)+"/s";
    total.Text="本次处理流量  ↓ "+Bytes(rx)+"    ↑ "+Bytes(tx);
    lastRx=rx;lastTx=tx;lastPoll=DateTime.UtcNow;power.Text="断开";
    // The device is checked on the first poll after connecting and then on every third tick, about
    // every 9 seconds at the 3-second interval.
    if(ticks++%3==0)
    {
     // This uses the running connection's device token, not the account token.
     Dictionary<string,object> detail=await api.Request("device",Routing.Token,null);
     if(Json.Text(detail,"state","")!="active") {invalid=true;description.Text="设备已停用";}
     else
     {
      long last;long.TryParse(Json.Text(detail,"handshake",""),out last);
      // age is the number of seconds since the handshake's Unix timestamp. No handshake (0) gives
      // MaxValue, so the status stays open rather than connected. Example: a handshake 45 seconds
      // ago gives age 45, under 180, so the status is connected.
      long age=last==0?long.MaxValue:Math.Max(0,(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds-last);
      status.Text=age<180?"已连接":"连接已开启";
      description.Text=Routing.Mode=="smart"?"智能分流 · 国内直连 / 海外节点":"全局连接 · 外网流量走节点";
      handshake.Text=last>0?("节点最近握手："+age+" 秒前"):"等待节点握手（每 9 秒更新）";
     }
    }
   }
   catch(ApiException ex)
   {
    // A 401 or 403 on the device check marks the device invalid, which disconnects it below.
    if(ex.Status==System.Net.HttpStatusCode.Unauthorized || ex.Status==System.Net.HttpStatusCode.Forbidden)
    {invalid=true;description.Text="设备授权失效，请重新登录或联系管理员";}
   }
   catch{description.Text="正在等待连接状态更新…";}
   finally{polling=false;}
   // The disconnect runs after finally has cleared polling, and any error from it is ignored.
   if(invalid) {try{await Engine.Disconnect(User);}catch{}}
  }
  void OnClosing(object sender,FormClosingEventArgs e){
   // The window will not close while an action is running.
   if(busy && !preview){e.Cancel=true;return;}
   // While connected, closing only hides the window and leaves the tunnel running, unless closing
   // was set first.
   if(!closing && !preview && User>0 && Engine.Running(User)){
    e.Cancel=true;Hide();tray.ShowBalloonTip(2000,"速达","连接保留在后台。双击托盘图标可打开。",ToolTipIcon.Info);return;
   }
   // The timer stops before the Api is disposed, so no later Poll uses it.
   timer.Stop();tray.Dispose();api.Dispose();
  }
  /// <summary>
  /// Draws the window off-screen into a PNG and then closes it.
  /// </summary>
  public void SavePreview(string path){ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Location=new Point(-30000,-30000);Show();UpdateAccount();Application.DoEvents();using(Bitmap bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(path,ImageFormat.Png);}closing=true;Close();}
  /// <summary>
  /// The tunnel is disconnected before the window closes. A failed disconnect shows the error and
  /// leaves the window open.
  /// </summary>
  async Task CloseFromTray(){if(busy && !preview)return;try{if(User>0 && Engine.Running(User)){closing=true;await Engine.Disconnect(User);}closing=true;Close();}catch(Exception ex){MessageBox.Show(Friendly(ex));}}
 }
}
