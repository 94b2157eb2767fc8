/*
 * Shows a remote computer's screen and forwards local mouse, keyboard, clipboard and settings
 * requests to it, and dispatches the program's start-up modes. Surface only hands painting to its
 * ViewerForm, which keeps one shared bitmap under a lock. DrawFrame writes received frame
 * rectangles into that bitmap from the peer's thread, and PaintCanvas reads it on the UI thread.
 * Mouse positions are scaled from the letterboxed view back to remote pixels before being posted
 * through Peer. Program picks a service, installer, relay or windowed mode from the first
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SolvaTor
{
 internal sealed class Surface : Control
 {
  readonly ViewerForm owner;
  public Surface(ViewerForm f)
  {
   owner=f;
   // User painting with double buffering avoids flicker, and Selectable lets the surface take
   // keyboard focus.
   SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.Selectable,true);
   TabStop=true;BackColor=Color.Black;
  }
  protected override void OnPaint(PaintEventArgs e){owner.PaintCanvas(e.Graphics,ClientSize);}
  /// <summary>
  /// Returning true for every key keeps arrows, Tab and similar keys from being used for focus
  /// navigation, so they reach the form's key handlers.
  /// </summary>
  protected override bool IsInputKey(Keys keyData){return true;}
 }

 internal sealed class ViewerForm : Form
 {
  readonly Peer peer;
  readonly Surface surf;
  readonly ToolStrip tools;
  Bitmap canvas;
  readonly object canvasLock=new object();
  /// <summary>
  /// Remote screen size from the last frame; while either is zero, Map refuses to convert mouse
  /// positions.
  /// </summary>
  int rw,rh;
  /// <summary>
  /// Set while a repaint request is queued, so a burst of frames produces one Invalidate rather
  /// than one per frame.
  /// </summary>
  volatile bool pending;
  /// <summary>
  /// Virtual-key codes currently sent as pressed, so they can be released when the window loses
  /// activation.
  /// </summary>
  readonly HashSet<int> down=new HashSet<int>();
  /// <summary>
  /// mx/my hold the latest mapped pointer position and sx/sy the last one sent; the differing start
  /// values make the first real position count as a change.
  /// </summary>
  int mx=-1,my=-1,sx=-2,sy=-2,tick;
  bool full;
  ToolStripDropDownButton bRes;
  ToolStripLabel resInfo;
  int lastShownW,lastShownH;
  /// <summary>
  /// MinValue means no resolution change is waiting; otherwise it is the deadline after which the
  /// label stops showing the pending text.
  /// </summary>
  DateTime resWait=DateTime.MinValue;
  readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();

  public ViewerForm(Peer peer,string title)
  {
   this.peer=peer;
   Text="solvaTor  -  "+title;
   Icon=Brand.AppIcon??SystemIcons.Application;
   ClientSize=new Size(1024,640);
   StartPosition=FormStartPosition.CenterScreen;

   surf=new Surface(this);surf.Dock=DockStyle.Fill;
   tools=new ToolStrip();
   tools.Renderer=new ToolStripProfessionalRenderer(new BrandColors());
   tools.GripStyle=ToolStripGripStyle.Hidden;
   tools.BackColor=Brand.Dark;tools.ForeColor=Color.White;
   tools.Font=Brand.UI(9.5f,false);tools.ImageScalingSize=new Size(Brand.S(18),Brand.S(18));
   tools.Padding=new Padding(Brand.S(8),Brand.S(4),Brand.S(8),Brand.S(4));
   ToolStripDropDownButton bq=new ToolStripDropDownButton("Kalite");
   AddQ(bq,"Düşük (hızlı)",30);AddQ(bq,"Orta",55);AddQ(bq,"Yüksek",80);AddQ(bq,"En iyi",92);
   ToolStripButton bf=new ToolStripButton("Dosya gönder");
   ToolStripButton bfs=new ToolStripButton("Tam ekran");
   bRes=new ToolStripDropDownButton("Çözünürlük");
   AddRes(bRes,"Orjinal çözünürlük",0,0);
   AddRes(bRes,"800 × 600",800,600);
   AddRes(bRes,"1024 × 768",1024,768);
   AddRes(bRes,"1280 × 720",1280,720);
   AddRes(bRes,"1280 × 800",1280,800);
   AddRes(bRes,"1366 × 768",1366,768);
   AddRes(bRes,"1600 × 900",1600,900);
   AddRes(bRes,"1920 × 1080",1920,1080);
   resInfo=new ToolStripLabel("bağlanıyor…");resInfo.ForeColor=Color.White;resInfo.Font=Brand.UI(9f,false);
   resInfo.ToolTipText="Karşı bilgisayarın ekran çözünürlüğü";
   ToolStripButton bb=new ToolStripButton("Bağlantıyı kes");
   bf.Click+=delegate{using(OpenFileDialog fd=new OpenFileDialog()){if(fd.ShowDialog(this)==DialogResult.OK)peer.SendFileAsync(fd.FileName);}};
   bfs.Click+=delegate{ToggleFull();};
   bb.Click+=delegate{peer.Close();};
   Brand.StyleItem(bq,'\uE713');Brand.StyleItem(bf,'\uE898');Brand.StyleItem(bfs,'\uE740');Brand.StyleItem(bRes,'\uE7F4');Brand.StyleItem(bb,'\uE711');
   tools.Items.AddRange(new ToolStripItem[]{bq,bf,bfs,bRes,resInfo,bb});

   Controls.Add(surf);Controls.Add(tools);

   surf.MouseMove+=delegate(object s,MouseEventArgs e){int x,y;if(Map(e.Location,out x,out y)){mx=x;my=y;}};
   surf.MouseDown+=delegate(object s,MouseEventArgs e){surf.Focus();int b=Btn(e.Button);int x,y;if(b>=0&&Map(e.Location,out x,out y)){SendMouse(1,b,x,y,0);mx=sx=x;my=sy=y;}};
   surf.MouseUp+=delegate(object s,MouseEventArgs e){int b=Btn(e.Button);int x,y;if(b>=0&&Map(e.Location,out x,out y)){SendMouse(2,b,x,y,0);mx=sx=x;my=sy=y;}};
   surf.MouseWheel+=delegate(object s,MouseEventArgs e){int x,y;if(Map(e.Location,out x,out y))SendMouse(3,0,x,y,e.Delta);};

   timer.Interval=15;
   timer.Tick+=delegate
   {
    // Moves are not sent per event but at most once per 15 ms tick, and only when the position
    // changed since the last send.
    if(mx>=0 && (mx!=sx||my!=sy)){SendMouse(0,0,mx,my,0);sx=mx;sy=my;}
    // At 15 ms per tick, the clipboard is polled about every 240 ms and a ping is posted about
    // every 10.5 s.
    if((++tick)%16==0) peer.PollClipboard();
    if(tick%700==0) peer.Post(Peer.TPing,new byte[0]);
    // If no acknowledgement arrived within six seconds, the label falls back to the last size seen
    // in frames, or blank if none yet.
    if(resWait!=DateTime.MinValue && DateTime.UtcNow>resWait)
    {
     resWait=DateTime.MinValue;
     resInfo.Text=lastShownW>0?(lastShownW+" × "+lastShownH):"";
    }
   };
   timer.Start();

   // Keys held when focus leaves the window would otherwise stay pressed on the remote side.
   Deactivate+=delegate{ReleaseAll();};
   Shown+=delegate{surf.Select();};
   FormClosed+=delegate
   {
    timer.Stop();peer.Close();
    lock(canvasLock){if(canvas!=null){canvas.Dispose();canvas=null;}}
   };
  }

  void AddQ(ToolStripDropDownButton d,string text,int q)
  {
   ToolStripMenuItem m=new ToolStripMenuItem(text);m.ForeColor=Color.White;
   // The quality value, for example 80 for "Yüksek", is sent as a single byte.
   m.Click+=delegate{peer.Post(Peer.TQuality,new byte[]{(byte)q});};
   d.DropDownItems.Add(m);
  }
  void AddRes(ToolStripDropDownButton d,string text,int w,int h)
  {
   ToolStripMenuItem m=new ToolStripMenuItem(text);m.ForeColor=Color.White;
   m.Click+=delegate
   {
    // The payload is two little-endian Int32 values; the 0×0 item asks for the original
    // resolution.
    using(MemoryStream ms=new MemoryStream()){BinaryWriter bw=new BinaryWriter(ms);bw.Write(w);bw.Write(h);bw.Flush();peer.Post(Peer.TRes,ms.ToArray());}
    resInfo.Text="uygulanıyor…";resWait=DateTime.UtcNow.AddSeconds(6);
   };
   d.DropDownItems.Add(m);
  }
  void ToggleFull()
  {
   if(!full){FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Maximized;}
   else{WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.Sizable;}
   full=!full;
  }

  static int Btn(MouseButtons b){return b==MouseButtons.Left?0:(b==MouseButtons.Right?1:(b==MouseButtons.Middle?2:-1));}

  static Rectangle Fit(Size c,int w,int h)
  {
   // Uniform scale that fits the whole image inside the client area, centred. Example: a 1920×1080
   // image in 1000×600 gives s≈0.5208, a 1000×562 rectangle at (0,19).
   double s=Math.Min((double)c.Width/w,(double)c.Height/h);
   int fw=(int)(w*s),fh=(int)(h*s);
   return new Rectangle((c.Width-fw)/2,(c.Height-fh)/2,fw,fh);
  }

  bool Map(Point p,out int x,out int y)
  {
   x=0;y=0;
   if(rw<=0||rh<=0) return false;
   Rectangle r=Fit(surf.ClientSize,rw,rh);if(r.Width<=0||r.Height<=0) return false;
   // Long arithmetic keeps the product from overflowing. With the 1000×562 rectangle at (0,19) and
   // a 1920×1080 screen, point (500,300) maps to (960,540); points in the black margins are
   // clamped to the nearest edge.
   x=(int)(((long)(p.X-r.X)*rw)/r.Width);
   y=(int)(((long)(p.Y-r.Y)*rh)/r.Height);
   if(x<0)x=0;else if(x>=rw)x=rw-1;
   if(y<0)y=0;else if(y>=rh)y=rh-1;
   return true;
  }

  void SendMouse(byte action,int button,int x,int y,int delta)
  {
   MemoryStream ms=new MemoryStream();BinaryWriter bw=new BinaryWriter(ms);
   // Payload is 14 bytes: action (0 move, 1 down, 2 up, 3 wheel as used here), button (0 left, 1
   // right, 2 middle), x, y and the wheel delta.
   bw.Write(action);bw.Write((byte)button);bw.Write(x);bw.Write(y);bw.Write(delta);bw.Flush();
   peer.Post(Peer.TMouse,ms.ToArray());
  }
  void SendKey(bool isDown,int vk)
  {
   if(vk==0)return;
   // On Ctrl+V or Ctrl+C the local clipboard is polled at once, before the key is forwarded.
   if(isDown && (vk==0x56||vk==0x43) && down.Contains(0x11)) peer.PollClipboard(true);
   if(isDown)down.Add(vk);else down.Remove(vk);
   // Payload is one down/up byte followed by the four-byte virtual-key code.
   byte[] pl=new byte[5];pl[0]=(byte)(isDown?1:0);Buffer.BlockCopy(BitConverter.GetBytes(vk),0,pl,1,4);
   peer.Post(Peer.TKey,pl);
  }
  /// <summary>
  /// The set is copied first because SendKey removes entries from it while iterating.
  /// </summary>
  void ReleaseAll(){foreach(int vk in new List<int>(down))SendKey(false,vk);}

  protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
  {
   // WM_KEYDOWN and WM_SYSKEYDOWN are consumed and forwarded so that Alt combinations and
   // shortcuts act remotely, not on this form; only the low byte of wParam is used as the key
   // code.
   if((msg.Msg==0x100||msg.Msg==0x104) && ActiveForm==this && peer.Alive){SendKey(true,(int)(msg.WParam.ToInt64()&0xFF));return true;}
   return base.ProcessCmdKey(ref msg,keyData);
  }
  protected override bool ProcessKeyPreview(ref Message m)
  {
   // WM_KEYUP and WM_SYSKEYUP are matched here through key preview, in the same way as the
   // key-down messages.
   if((m.Msg==0x101||m.Msg==0x105) && ActiveForm==this && peer.Alive){SendKey(false,(int)(m.WParam.ToInt64()&0xFF));return true;}
   return base.ProcessKeyPreview(ref m);
  }

  public void PaintCanvas(Graphics g,Size client)
  {
   g.Clear(Color.Black);
   // The same lock as DrawFrame keeps the bitmap from being replaced or disposed while it is
   // drawn.
   lock(canvasLock)
   {
    if(canvas==null)return;
    Rectangle r=Fit(client,canvas.Width,canvas.Height);
    g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.Bilinear;
    g.DrawImage(canvas,r);
   }
  }

  public void OnMessage(byte t,byte[] p)
  {
   if(t==Peer.TFrame){DrawFrame(p);return;}
   if(t==Peer.TResAck){ShowResAck(p);return;}
   if(t==Peer.TBye)
   {
    peer.Close();
   }
  }

  void ShowResAck(byte[] p)
  {
   if(p==null||p.Length<9)return;
   bool ok=p[0]!=0;
   int w=BitConverter.ToInt32(p,1),h=BitConverter.ToInt32(p,5);
   string msg="";
   // Bytes after the first nine may carry a length-prefixed message; a missing or malformed one
   // leaves it empty.
   try{using(BinaryReader r=new BinaryReader(new MemoryStream(p,9,p.Length-9))){msg=r.ReadString();}}catch{}
   string txt=ok?(w+" × "+h):"değiştirilemedi";
   // BeginInvoke moves the update to the UI thread; it throws once the form's handle is gone, and
   // that is ignored.
   try{this.BeginInvoke((MethodInvoker)delegate
   {
    resWait=DateTime.MinValue;resInfo.Text=txt;
    if(!ok && !string.IsNullOrEmpty(msg)) MessageBox.Show(this,msg,"solvaTor - Çözünürlük",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
   });}catch{}
  }

  void DrawFrame(byte[] p)
  {
   // Header is six Int32 values: full screen width and height, the rectangle's position, and its
   // width and height, followed by encoded image data.
   if(p.Length<25)return;
   int w=BitConverter.ToInt32(p,0),h=BitConverter.ToInt32(p,4);
   int dx=BitConverter.ToInt32(p,8),dy=BitConverter.ToInt32(p,12);
   int fw=BitConverter.ToInt32(p,16),fh=BitConverter.ToInt32(p,20);
   if(w<=0||h<=0||w>8192||h>8192||fw<=0||fh<=0||fw>w||fh>h)return;
   using(MemoryStream ms=new MemoryStream(p,24,p.Length-24))
   using(Bitmap part=new Bitmap(ms))
   {
    lock(canvasLock)
    {
     // A change in remote screen size discards the old canvas, so regions outside this rectangle
     // stay black until later frames cover them.
     if(canvas==null || canvas.Width!=w || canvas.Height!=h)
     {
      if(canvas!=null)canvas.Dispose();
      canvas=new Bitmap(w,h,PixelFormat.Format32bppRgb);
     }
     using(Graphics g=Graphics.FromImage(canvas))
     { g.DrawImage(part,dx,dy,fw,fh); }
    }
   }
   // Set after drawing so Map scales mouse input to the newest screen size.
   rw=w;rh=h;
   if(w!=lastShownW||h!=lastShownH)
   {
    lastShownW=w;lastShownH=h;string txt=w+" × "+h;
    // A pending resolution request keeps its "uygulanıyor…" text until acknowledged or timed out.
    try{this.BeginInvoke((MethodInvoker)delegate{if(resWait==DateTime.MinValue)resInfo.Text=txt;});}catch{}
   }
   if(!pending){pending=true;try{this.BeginInvoke((MethodInvoker)delegate{pending=false;surf.Invalidate();});}catch{pending=false;}}
  }
 }

 static class Program
 {
  public static bool AgentMode;
  [STAThread]
  static void Main(string[] args)
  {
   // DPI awareness keeps window and frame pixels from being scaled by the system.
   try{Native.SetProcessDPIAware();}catch{}
   string p=args.Length>0?args[0]:"";
   AppDomain.CurrentDomain.UnhandledException+=delegate(object s,UnhandledExceptionEventArgs e)
   {
    try{AgentService.Log("Beklenmeyen hata: "+e.ExceptionObject);}catch{}
   };
   if(p=="--service")
   {
    // Runs as a Windows service and blocks until the service stops.
    ServiceBase.Run(new AgentService());
    return;
   }
   if(p=="--install" || p=="--uninstall")
   {
    try{if(p=="--install")SvcInstaller.Install();else SvcInstaller.Uninstall();}
    catch(Exception x){MessageBox.Show(x.Message,"solvaTor hizmet");}
    return;
   }
   AgentMode=(p=="--agent");
   // Leftover temporary clipboard files from an earlier run are removed; a missing folder is
   // ignored.
   try{Directory.Delete(Path.Combine(UserFolders.TempDir(),"solvaTor-pano"),true);}catch{}
   if(args.Length>0 && args[0]=="--relay")
   {
    // The relay gets a console window; the port defaults to 7771 and stays 0 if the second
    // argument is not a number.
    Native.AllocConsole();int port=7771;if(args.Length>1)int.TryParse(args[1],out port);
    Relay.Run(port);return;
   }
   // UI thread exceptions are logged instead of ending the application.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   Application.ThreadException+=delegate(object s,ThreadExceptionEventArgs e)
   {
    try{AgentService.Log("Arayüz hatası: "+e.Exception);}catch{}
   };
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   Application.Run(new MainForm());
  }
 }
}
