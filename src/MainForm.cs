/*
 * A single window that shares this computer and connects to remote ones. For sharing, StartShare
 * opens a TCP listener and, when a relay address and ID are set, a fixed number of relay slot
 * threads. Every incoming connection goes through HandleIncoming, which runs the secure handshake,
 * asks for approval through a UI-thread queue and then runs RunHostSession. RunHostSession
 * registers a HostViewer, and the first viewer starts BroadcastLoop, which captures the primary
 * screen, diffs it against the previous frame and sends JPEG regions to each viewer. For
 * connecting, Connect checks the input and starts ConnectWorker, which dials directly or through
 * the relay and hands the Peer to a ViewerForm. Three timers drive clipboard polling, license
 * refresh and sharing retries; background threads share state through volatile fields and the
 * peersLock-guarded viewer list, and they reach controls only through BeginInvoke or Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SolvaTor {
    // Tek pencere: ID/şifre ve paylaşım + uzak bağlantı
    internal sealed class MainForm : Form {
        /// <summary>
        /// Number of relay slot threads StartRelaySlots starts. A slot that is running a session
        /// does not wait for a new one, so together there are at most eight relay sessions and
        /// waiting registrations at any time.
        /// </summary>
        private const int RelaySlots = 8;
        private TextBox txtId, txtPw, txtRelay, txtTarget, txtTPw;
        private NumericUpDown numPort;
        private CheckBox chkView, chkViaRelay;
        private Button btnKick, btnSendFile, btnConn;
        private Label lblStatus, lblShareState;
        private Panel statusBar;
        private Button btnSvc;
        private NotifyIcon tray;
        /// <summary>
        /// Reentrancy guards, used only on the UI thread: they are true while the code itself
        /// changes txtTarget.Text or chkUnatt.Checked, so the change handlers ignore those
        /// self-made events.
        /// </summary>
        private bool fmtBusy = false, unattBusy = false;
        /// <summary>
        /// True while ToggleService runs; EnsureSharing does not restart sharing during that time.
        /// </summary>
        private volatile bool svcBusy = false;
        private CheckBox chkUnatt;
        private Button btnPwSet;
        private readonly ToolTip tip = new ToolTip();
        private System.Windows.Forms.Timer clipTimer;
        private System.Windows.Forms.Timer licTimer;
        private System.Windows.Forms.Timer shareTimer;
        private volatile bool licCheckBusy = false;
        /// <summary>
        /// UTC time before which MaybeVerifyLicenseOnline does not contact the license server; each
        /// check moves it 30 minutes ahead.
        /// </summary>
        private DateTime nextLicCheck = DateTime.MinValue;
        private LicenseBadge licenseBadge;
        /// <summary>
        /// Cached result of License.AllowRelay. Relay slot threads idle while it is false, and
        /// RefreshLicenseState flips it while sharing.
        /// </summary>
        private volatile bool relayEnabled = false;
        /// <summary>
        /// Peer of this window's own outgoing connection from ConnectWorker, or null;
        /// RefreshLicenseState closes it if it went through the relay and relay use is no longer
        /// allowed.
        /// </summary>
        private volatile Peer activeViewer;
        private volatile bool activeViewerViaRelay;
        /// <summary>
        /// Set once any incoming session arrived through the relay; HostEnded clears it when the
        /// last viewer has gone.
        /// </summary>
        private volatile bool hostViaRelay;
        /// <summary>
        /// Copy of the session password text, so handshake threads can read it without touching the
        /// TextBox from a background thread.
        /// </summary>
        private volatile string curPw = "";
        private volatile bool sharing;
        private volatile bool viewOnly;
        /// <summary>
        /// Tells the broadcast thread to send the whole screen next. It is set at start, on a
        /// desktop switch, after a resolution change and during black-frame fallbacks.
        /// </summary>
        private volatile bool forceFull;
        private volatile bool closing;
        /// <summary>
        /// The queue and approvalShowing are only touched on the UI thread, because connection
        /// threads reach EnqueueApproval through BeginInvoke, so no lock is needed.
        /// </summary>
        private readonly Queue<ApprovalRequest> approvalQueue = new Queue<ApprovalRequest>();
        private bool approvalShowing;
        /// <summary>
        /// EnsureSharing does not call StartShare before this UTC time. It is MaxValue while
        /// sharing and MinValue to allow an immediate retry; StopShare leaves it as it is, so after
        /// a stop sharing does not restart by itself until something resets it.
        /// </summary>
        private DateTime shareRetryAt = DateTime.MinValue;
        /// <summary>
        /// Last failure message StartShare showed; identical messages are not shown again, so the
        /// 3-second retry timer does not keep rewriting the status.
        /// </summary>
        private string lastShareIssue = "";
        /// <summary>
        /// True while the display resolution is changed at a viewer's request; it is restored when
        /// the last viewer leaves or sharing stops.
        /// </summary>
        private volatile bool resApplied;
        private volatile int quality = 55;
        /// <summary>
        /// Failed handshakes since the last accepted session. Handler threads increase it with
        /// Interlocked, and its value sets the delay after a failure and when the password is
        /// renewed.
        /// </summary>
        private int fails = 0;
        private string relayAddr = "", relayId = "";
        private TcpListener listener;
        private volatile TcpClient relayClient;
        /// <summary>
        /// Guards hostPeers. Readers take a copy through ViewerSnapshot and iterate over it outside
        /// the lock, so sending or closing never happens while the lock is held.
        /// </summary>
        private readonly object peersLock = new object();
        private readonly List<HostViewer> hostPeers = new List<HostViewer>();
        private Thread broadcastThread;
        private volatile bool broadcastRunning;
        /// <summary>
        /// Sockets currently held by relay slot threads, so StopShare can close them and unblock
        /// their pending ReadLine; the list itself is the lock.
        /// </summary>
        private readonly List<TcpClient> relaySlotClients = new List<TcpClient>();
        /// <summary>
        /// Serializes starting the broadcast thread against stopping it.
        /// </summary>
        private readonly object broadcastLock = new object();

        /// <summary>
        /// Hand-off between a connection thread and the UI: the connection thread fills Who and
        /// ViewOnly and waits on Done, and the UI writes Ok before setting Done. Ok is volatile
        /// because it is written on the UI thread and read on the waiting thread.
        /// </summary>
        private sealed class ApprovalRequest {
            public bool ViewOnly;
            public volatile bool Ok;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public string Who = "";
        }

        /// <summary>
        /// Runs on the UI thread. While the form is closing the request is refused at once, so the
        /// waiting thread does not sit until its timeout.
        /// </summary>
        private void EnqueueApproval(ApprovalRequest ar) {
            if (closing) { ar.Ok = false; ar.Done.Set(); return; }
            approvalQueue.Enqueue(ar);
            PumpApproval();
        }

        /// <summary>
        /// Shows at most one approval dialog at a time. ShowDialog keeps pumping messages, so
        /// further BeginInvoke calls to EnqueueApproval can arrive while a dialog is open; they
        /// only queue because approvalShowing is set. After each dialog the finally block releases
        /// the waiter, clears the flag and posts PumpApproval again to show the next queued
        /// request.
        /// </summary>
        private void PumpApproval() {
            if (approvalShowing) return;
            if (approvalQueue.Count == 0) return;
            // On close every queued request is refused, so no connection thread is left waiting.
            if (closing) {
                while (approvalQueue.Count > 0) {
                    ApprovalRequest a = approvalQueue.Dequeue();
                    a.Ok = false;
                    a.Done.Set();
                }
                return;
            }
            approvalShowing = true;
            ApprovalRequest req = approvalQueue.Dequeue();
            try {
                // The window may be hidden in the tray in agent mode, so it is shown and restored
                // before the modal dialog needs it as owner.
                if (!Visible) Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                using (IncomingRequestForm f = new IncomingRequestForm(req.Who, req.ViewOnly)) {
                    // Only a Yes result accepts; any other way of closing the dialog refuses.
                    req.Ok = f.ShowDialog(this) == DialogResult.Yes;
                }
            } catch {
                req.Ok = false;
            } finally {
                req.Done.Set();
                approvalShowing = false;
                // Posted rather than called directly, so the next dialog opens after this call
                // stack has unwound; if the handle is gone the call fails quietly.
                try { BeginInvoke((MethodInvoker)PumpApproval); } catch {}
            }
        }

        /// <summary>
        /// Called from FormClosing: refuses every pending request so the connection threads return
        /// at once instead of waiting up to 170 seconds.
        /// </summary>
        private void DrainApprovals() {
            while (approvalQueue.Count > 0) {
                ApprovalRequest a = approvalQueue.Dequeue();
                a.Ok = false;
                a.Done.Set();
            }
        }

        /// <summary>
        /// State for one incoming session. NeedsFull starts true so a new viewer's first frame is
        /// the whole screen, and TReqFull sets it again. Quality is this viewer's JPEG quality,
        /// clamped by the session handler to 10–95.
        /// </summary>
        private sealed class HostViewer {
            public Peer Peer;
            public bool ViaRelay;
            public string Who = "";
            public volatile bool NeedsFull = true;
            public int Quality = 55;
        }

        private int ViewerCount { get { lock (peersLock) return hostPeers.Count; } }
        private HostViewer[] ViewerSnapshot() { lock (peersLock) return hostPeers.ToArray(); }
        /// <summary>
        /// Starts the broadcast when it is not running. If the old loop is still finishing,
        /// broadcastRunning may already read true; the loop's finally block then restarts the
        /// broadcast.
        /// </summary>
        private void ViewerEkle(HostViewer v) {
            lock (peersLock) hostPeers.Add(v);
            if (!broadcastRunning) StartBroadcast();
        }
        /// <summary>
        /// When the last viewer leaves, the broadcast flag is cleared; the loop would also end on
        /// its own once ViewerCount is zero.
        /// </summary>
        private void ViewerCikar(HostViewer v) {
            lock (peersLock) hostPeers.Remove(v);
            if (ViewerCount == 0) StopBroadcast();
        }

        /// <summary>
        /// Keeps only the digits and puts a space before every third one. "123456789" becomes "123
        /// 456 789", "12-34 5" becomes "123 45", and input without digits gives an empty string.
        /// </summary>
        internal static string FormatId(string raw) {
            StringBuilder digits = new StringBuilder();
            foreach (char c in raw) if (c >= '0' && c <= '9') digits.Append(c);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < digits.Length; i++) {
                if (i > 0 && i % 3 == 0) sb.Append(' ');
                sb.Append(digits[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the layout, wires the handlers and starts the timers. Sharing itself starts only
        /// after the first Shown event, through BeginInvoke, so the window is already on screen
        /// when the listener opens.
        /// </summary>
        public MainForm() {
            License.Touch();
            Text = "solvaTor";
            Icon = Brand.AppIcon ?? SystemIcons.Application;
            Font = Brand.UI(9f, false);
            BackColor = Brand.Back;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Brand.S(630), Brand.S(432));

            // Üst başlık (logo + başlık metinleri)
            int logoW = Brand.S(250);
            // Keeps the logo's aspect ratio at width logoW: an image five times wider than high
            // gets a height of logoW / 5. Without a logo a fixed height is used.
            int logoH = Brand.Logo != null ? logoW * Brand.Logo.Height / Brand.Logo.Width : Brand.S(50);
            // The header is the logo height plus a margin, but never lower than the fixed minimum.
            int hdrH = Math.Max(logoH + Brand.S(12), Brand.S(70));

            Panel header = new Panel();
            header.Dock = DockStyle.Top; header.Height = hdrH; header.BackColor = Color.White;

            // Sağ üst: lisans simgesi
            int badgeSize = Brand.S(44);
            Panel texts = new Panel();
            texts.Dock = DockStyle.Fill;
            // The right padding reserves the badge width plus a margin on each side, so the
            // right-aligned texts do not run under the license badge.
            texts.Padding = new Padding(0, Brand.S(10), Brand.S(14) + badgeSize + Brand.S(14), Brand.S(10));
            Label sub = new Label();
            sub.Text = "peldavo bilişim  •  Güvenli uzak masaüstü"; sub.Dock = DockStyle.Fill;
            sub.TextAlign = ContentAlignment.TopRight;
            sub.ForeColor = Brand.Gray; sub.Font = Brand.UI(8.5f);
            Label title = new Label();
            title.Text = "solvaTor"; title.Dock = DockStyle.Top; title.Height = Brand.S(28);
            title.Font = Brand.UI(15f, true); title.ForeColor = Brand.Teal;
            title.TextAlign = ContentAlignment.BottomRight;
            texts.Controls.Add(sub); texts.Controls.Add(title);
            header.Controls.Add(texts);

            // Sol: logo
            PictureBox logo = new PictureBox();
            logo.Image = Brand.Logo;
            logo.SizeMode = PictureBoxSizeMode.StretchImage;
            logo.Size = new Size(logoW, logoH);
            int logoTop = (hdrH - logoH) / 2;
            logo.Location = new Point(Brand.S(12), logoTop);
            header.Controls.Add(logo);
            // The text panel is docked Fill and covers the whole header, so the logo is brought to
            // the front to stay visible.
            logo.BringToFront();

            licenseBadge = new LicenseBadge();
            licenseBadge.Size = new Size(badgeSize, badgeSize);
            licenseBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            licenseBadge.Click += delegate { OpenLicense(); };
            tip.SetToolTip(licenseBadge, License.TooltipText());
            header.Controls.Add(licenseBadge);
            licenseBadge.BringToFront();
            // Rozeti her zaman sağ üst köşeye sabitle
            EventHandler place = delegate {
                licenseBadge.Location = new Point(
                    header.ClientSize.Width - badgeSize - Brand.S(14),
                    (header.ClientSize.Height - badgeSize) / 2);
            };
            header.Resize += place;
            place(null, EventArgs.Empty);

            Panel accent = new Panel(); accent.Dock = DockStyle.Top; accent.Height = Brand.S(3); accent.BackColor = Brand.Teal;

            // Alt çubuk
            statusBar = new Panel(); statusBar.Dock = DockStyle.Bottom; statusBar.Height = Brand.S(28); statusBar.BackColor = Brand.Dark;
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill; lblStatus.ForeColor = Color.White;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Padding = new Padding(Brand.S(14), 0, Brand.S(14), 0); lblStatus.Text = "Hazır.";
            btnSvc = new Button();
            btnSvc.FlatStyle = FlatStyle.Flat; btnSvc.FlatAppearance.BorderSize = 0;
            btnSvc.Dock = DockStyle.Right; btnSvc.Width = Brand.S(190);
            btnSvc.ForeColor = Color.White; btnSvc.BackColor = Brand.TealDark;
            btnSvc.Cursor = Cursors.Hand; btnSvc.Font = Brand.UI(8.5f, true);
            // The caption follows the current install state; ToggleServiceCore updates it again
            // after an install or uninstall.
            btnSvc.Text = SvcInstaller.IsInstalled() ? "UAC desteğini kaldır" : "UAC desteği: hizmeti kur";
            tip.SetToolTip(btnSvc,
                "UAC penceresi ve kilit ekranı dahil uzaktan tam kontrol için sistem yetkili Windows hizmeti kurar (yönetici izni ister).");
            btnSvc.Click += delegate { ToggleService(); };
            statusBar.Controls.Add(lblStatus); statusBar.Controls.Add(btnSvc);

            // İki kart
            TableLayoutPanel cols = new TableLayoutPanel();
            cols.Dock = DockStyle.Fill; cols.ColumnCount = 2; cols.RowCount = 1;
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            cols.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            cols.Padding = new Padding(Brand.S(6));

            // SOL KART: bu bilgisayarı paylaş
            TableLayoutPanel host;
            Panel c1 = Card("Bu bilgisayarı paylaş", '\uE7F4', out host);
            Label lblLocal = new Label(); lblLocal.Text = LocalIps(); lblLocal.AutoSize = true;
            lblLocal.MaximumSize = new Size(Brand.S(190), 0);
            Row(host, "Yerel IP", lblLocal);
            txtRelay = Field(Brand.DefaultRelay);
            // Relay slots read relayAddr on every dial, so an edited address is used from the next one.
            txtRelay.TextChanged += delegate { relayAddr = txtRelay.Text.Trim(); };

            // The stored ID is shown in groups of three and cannot be edited; StartShare removes
            // the spaces and saves it back.
            txtId = Field(FormatId(LoadId())); txtId.ReadOnly = true; txtId.BackColor = Color.White;
            Button bCopyId = Brand.MakeMiniButton('\uE8C8', "Kopyala");
            bCopyId.Click += delegate { CopyText(txtId.Text.Trim(), "ID panoya kopyalandı."); };
            tip.SetToolTip(bCopyId, "ID'yi kopyala");
            Row(host, "Sizin ID", WithButton(txtId, bCopyId));

            // The session password is six random digits. NewPassword replaces it after repeated
            // failures, and the TextChanged handler keeps curPw in step.
            txtPw = Field(RandomDigits(6));
            curPw = txtPw.Text;
            txtPw.TextChanged += delegate { curPw = txtPw.Text; };
            txtPw.ReadOnly = true; txtPw.BackColor = Color.White;
            Button bCopyPw = Brand.MakeMiniButton('\uE8C8', "Kopyala");
            bCopyPw.Click += delegate { CopyText(txtPw.Text, "Şifre panoya kopyalandı."); };
            tip.SetToolTip(bCopyPw, "Şifreyi kopyala");
            Row(host, "Şifre", WithButton(txtPw, bCopyPw));

            Settings.LoadUnattended();
            FlowLayoutPanel f1 = Flow();
            chkUnatt = new CheckBox();
            chkUnatt.Text = "Katılımsız erişim";
            chkUnatt.AutoSize = true;
            chkUnatt.Margin = new Padding(0, Brand.S(6), Brand.S(10), 0);
            // Checked only when both the enabled flag and a stored password exist. It is set
            // before CheckedChanged is attached, so OnUnattendedChanged does not run during
            // construction.
            chkUnatt.Checked = Settings.UnattendedEnabled && Settings.UnattendedPw != null;
            tip.SetToolTip(chkUnatt, "Açıkken, sabit şifreyi bilen kişi bu bilgisayarda onay penceresi çıkmadan bağlanabilir.");
            btnPwSet = Brand.MakeButton("Şifre belirle", '\uE70F', 1, 110);
            btnPwSet.Height = Brand.S(28);
            btnPwSet.Margin = new Padding(0, Brand.S(2), 0, Brand.S(2));
            f1.Controls.Add(chkUnatt);
            f1.Controls.Add(btnPwSet);
            Row(host, null, f1);
            chkUnatt.CheckedChanged += delegate { OnUnattendedChanged(); };
            btnPwSet.Click += delegate { SetUnattendedPassword(); };

            numPort = new NumericUpDown(); numPort.Minimum = 1; numPort.Maximum = 65535;
            // Listening port for direct connections, default 7770. ConnectWorker always passes
            // 7770 when dialing directly.
            numPort.Value = 7770; numPort.Width = Brand.S(110); numPort.Anchor = AnchorStyles.Left;

            chkView = new CheckBox(); chkView.Text = "Sadece izleme (fare/klavye kontrolü kapalı)"; chkView.AutoSize = true;
            // Session handlers read viewOnly on each message, so toggling it affects live sessions
            // at once; it also drives AllowIncoming.
            chkView.CheckedChanged += delegate { viewOnly = chkView.Checked; };
            Row(host, null, chkView);

            FlowLayoutPanel f2 = Flow();
            btnKick = Brand.MakeButton("Bağlantıyı Kes", '\uE711', 2, 125);
            btnSendFile = Brand.MakeButton("Dosya Gönder", '\uE898', 1, 115);
            btnKick.Enabled = false;
            Brand.Restyle(btnKick);
            f2.Controls.Add(btnKick); f2.Controls.Add(btnSendFile); Row(host, null, f2);
            lblShareState = new Label(); lblShareState.Text = "● Paylaşım hazırlanıyor…"; lblShareState.AutoSize = true;
            lblShareState.Font = Brand.UI(8.5f, true);
            lblShareState.ForeColor = Brand.Gray;
            Row(host, null, lblShareState);
            btnKick.Click += delegate { KickAllViewers(); };
            // The viewer list is copied before the file dialog opens, so viewers that join during
            // the dialog do not receive the file; a failure for one viewer does not stop the
            // others.
            btnSendFile.Click += delegate {
                HostViewer[] lst = ViewerSnapshot();
                if (lst.Length == 0) { MessageBox.Show(this, "Aktif bağlantı yok."); return; }
                using (OpenFileDialog ofd = new OpenFileDialog()) {
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    foreach (HostViewer hv in lst) { try { hv.Peer.SendFileAsync(ofd.FileName); } catch {} }
                }
            };

            // SAĞ KART: uzak bilgisayara bağlan
            TableLayoutPanel view;
            Panel c2 = Card("Uzak bilgisayara bağlan", '\uE774', out view);
            txtTarget = Field("");
            txtTarget.TextChanged += delegate {
                if (fmtBusy || !chkViaRelay.Checked) return;
                string r = txtTarget.Text;
                foreach (char c in r) if (!((c >= '0' && c <= '9') || c == ' ')) return;
                string f = FormatId(r);
                if (f != r) {
                    fmtBusy = true;
                    txtTarget.Text = f;
                    txtTarget.SelectionStart = f.Length;
                    fmtBusy = false;
                }
            };
            Button bPaste = Brand.MakeMiniButton('\uE77F', "Yapıştır");
            bPaste.Click += delegate { PasteInto(txtTarget); };
            tip.SetToolTip(bPaste, "Panodan yapıştır");
            Button bBook = Brand.MakeMiniButton('\uE77B', "Defter");
            bBook.Click += delegate { OpenAddressBook(); };
            tip.SetToolTip(bBook, "Adres defteri");
            tip.SetToolTip(txtTarget, "Hedef ID veya IP[:port]");
            Row(view, "Relay sunucu", txtRelay);
            Row(view, "Hedef ID", WithButtons(txtTarget, new Button[]{bPaste, bBook}, new float[]{15f, 15f}));
            txtTPw = Field(""); txtTPw.UseSystemPasswordChar = true;
            Button bPastePw = Brand.MakeMiniButton('\uE77F', "Yapıştır");
            bPastePw.Click += delegate { PasteInto(txtTPw); };
            tip.SetToolTip(bPastePw, "Panodan yapıştır");
            Row(view, "Şifre", WithButton(txtTPw, bPastePw));

            chkViaRelay = new CheckBox(); chkViaRelay.Text = "Sunucu üzerinden bağlan (ID ile)"; chkViaRelay.Checked = true;
            chkViaRelay.AutoSize = true;
            Row(view, null, chkViaRelay);

            FlowLayoutPanel f3 = Flow();
            btnConn = Brand.MakeButton("Bağlan", '\uE774', 0, 120);
            f3.Controls.Add(btnConn); Row(view, null, f3);
            btnConn.Click += delegate { Connect(); };

            Label note = new Label();
            note.Text = "Uzak bilgisayarın ID ve şifresini girin. Bağlantı uçtan uca şifrelidir; karşı tarafta onay penceresi çıkar. IP ile bağlanmak için kutunun işaretini kaldırıp IP[:port] yazın.";
            note.AutoSize = true; note.MaximumSize = new Size(Brand.S(250), 0); note.ForeColor = Brand.Gray;
            Row(view, null, note);

            // Docking follows the order the controls are added: the header, added last, takes the
            // top edge, the accent strip sits under it, the status bar takes the bottom and cols
            // fills the rest.
            cols.Controls.Add(c1, 0, 0); cols.Controls.Add(c2, 1, 0);
            Controls.Add(cols);
            Controls.Add(statusBar);
            Controls.Add(accent);
            Controls.Add(header);

            // Pano takibini başlat
            clipTimer = new System.Windows.Forms.Timer();
            // Every 250 ms each connected viewer's peer checks the clipboard; errors from one peer
            // are ignored.
            clipTimer.Interval = 250;
            clipTimer.Tick += delegate {
                foreach (HostViewer hv in ViewerSnapshot()) { try { hv.Peer.PollClipboard(); } catch {} }
            };
            clipTimer.Start();
            // In agent mode a close by the user only hides the window to the tray. Other close
            // reasons do the full teardown: mark closing, refuse pending approvals, stop sharing,
            // hide the tray icon and delete the agent info.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (Program.AgentMode && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                    return;
                }
                closing = true;
                DrainApprovals();
                StopShare();
                if (tray != null) tray.Visible = false;
                if (Program.AgentMode) AgentInfo.Delete();
            };

            // Agent mode adds a tray icon whose double-click and menu item reopen the window.
            // AgentInfo is written at construction and on Shown, and shareTimer rewrites it every
            // 3 seconds with whether any viewer is connected.
            if (Program.AgentMode) {
                Text = "solvaTor (hizmet modu)";
                tray = new NotifyIcon();
                tray.Icon = Brand.AppIcon ?? SystemIcons.Application;
                tray.Text = "solvaTor (hizmet)";
                tray.Visible = true;
                EventHandler openUi = delegate {
                    Show();
                    WindowState = FormWindowState.Normal;
                    Activate();
                };
                tray.DoubleClick += openUi;
                ContextMenuStrip cms = new ContextMenuStrip();
                cms.Items.Add("solvaTor penceresini aç", null, openUi);
                tray.ContextMenuStrip = cms;
                AgentInfo.Write(false);
                Shown += delegate {
                    AgentInfo.Write(false);
                    // Setting TopMost and clearing it again after the current message brings the
                    // window above others once without keeping it always on top.
                    TopMost = true;
                    BeginInvoke((MethodInvoker)(() => { TopMost = false; }));
                };
            }

            // Every 15 seconds: refresh the license badge and relay state, run an online license
            // check when due, and restart sharing if it has stopped.
            licTimer = new System.Windows.Forms.Timer();
            licTimer.Interval = 15000;
            licTimer.Tick += delegate {
                RefreshLicenseState();
                MaybeVerifyLicenseOnline();
                EnsureSharing();
            };
            licTimer.Start();

            // Every 3 seconds: write the agent status in agent mode and retry sharing if
            // EnsureSharing allows it.
            shareTimer = new System.Windows.Forms.Timer();
            shareTimer.Interval = 3000;
            shareTimer.Tick += delegate {
                if (Program.AgentMode) AgentInfo.Write(ViewerCount > 0);
                EnsureSharing();
            };
            shareTimer.Start();

            // The first periodic online check comes 30 minutes after start; the check at startup
            // runs separately from Shown.
            nextLicCheck = DateTime.UtcNow.AddMinutes(30);
            RefreshLicenseState();
            lblStatus.Text = "Hazır.   " + License.StatusText();
            Shown += delegate {
                BeginInvoke((MethodInvoker)(() => StartShare(false)));
            };
            Shown += delegate { VerifyLicenseOnline(true); };
        }

        /// <summary>
        /// Retries StartShare unless sharing is already on, the form is closing, a service toggle
        /// is running or shareRetryAt has not passed. StartShare sets shareRetryAt on each failure;
        /// for example a busy port outside agent mode is retried 15 seconds later at the earliest,
        /// on the next 3-second tick after that.
        /// </summary>
        private void EnsureSharing() {
            if (sharing || closing || svcBusy || DateTime.UtcNow < shareRetryAt) return;
            StartShare(false);
        }

        /// <summary>
        /// Runs License.Verify on a background thread; licCheckBusy stops overlapping checks and is
        /// cleared on the UI thread together with applying the result. With no license or an empty
        /// user nothing is checked. A revocation is always reported; success and failure messages
        /// appear only for the startup check.
        /// </summary>
        private void VerifyLicenseOnline(bool startup) {
            if (licCheckBusy) return;
            LicData data = License.Current;
            if (data == null || data.User.Length == 0) return;
            licCheckBusy = true;
            new Thread(delegate() {
                string msg = "";
                bool revoked = false;
                bool ok = false;
                try { ok = License.Verify(out msg, out revoked); }
                catch (Exception ex) { msg = "Lisans doğrulanamadı: " + ex.Message; }
                try {
                    BeginInvoke((MethodInvoker)delegate() {
                        licCheckBusy = false;
                        if (revoked) {
                            RefreshLicenseState();
                            SetStatus("Lisans geçersiz: " + msg);
                            if (!Program.AgentMode) {
                                MessageBox.Show(this, msg + "\n\nLisans kaydı bu bilgisayardan kaldırıldı.\nYerel IP (LAN) kullanımı devam eder; relay için lisans gerekir.",
                                    "solvaTor - Lisans", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        } else if (ok) {
                            RefreshLicenseState();
                            if (startup) SetStatus("Lisans sunucuda doğrulandı.");
                        } else if (startup) {
                            SetStatus("Lisans doğrulanamadı: " + msg);
                        }
                    });
                } catch { licCheckBusy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The next check time is moved forward before the license is looked at, so even without a
        /// license the method waits 30 minutes before looking again.
        /// </summary>
        private void MaybeVerifyLicenseOnline() {
            if (DateTime.UtcNow < nextLicCheck) return;
            nextLicCheck = DateTime.UtcNow.AddMinutes(30);
            if (License.Current == null) return;
            VerifyLicenseOnline(false);
        }

        /// <summary>
        /// After the license dialog closes, the badge, relay state and status line are refreshed
        /// from the possibly changed license.
        /// </summary>
        private void OpenLicense() {
            using (LicenseForm f = new LicenseForm()) f.ShowDialog(this);
            RefreshLicenseState();
            lblStatus.Text = "Hazır.   " + License.StatusText();
        }

        private void OfferLicense(string reason) {
            string msg = reason + "\n\nYerel IP (LAN) üzerinden kullanım lisans gerektirmez.\n" +
                "Relay/internet üzerinden kullanım için lisans kaydı gerekir." +
                "\n\nLisans penceresini açmak ister misiniz?";
            if (MessageBox.Show(this, msg, "solvaTor - Lisans", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes) OpenLicense();
        }

        /// <summary>
        /// Refreshes the badge, then asks License.AllowRelay again. Only while sharing does a
        /// change flip relayEnabled and report it, and losing permission closes the current
        /// relayClient. Whenever relay use is not allowed, the outgoing relay session and every
        /// incoming relay session are closed, which this 15-second timer repeats on each tick.
        /// </summary>
        private void RefreshLicenseState() {
            if (licenseBadge != null) {
                licenseBadge.Invalidate();
                tip.SetToolTip(licenseBadge, License.TooltipText());
            }
            string why;
            bool en = License.AllowRelay(out why);
            if (sharing && en != relayEnabled) {
                relayEnabled = en;
                if (!en) {
                    Kill(relayClient);
                    SetStatus("Relay duraklatıldı: " + why + "   (yerel IP çalışmaya devam ediyor)");
                } else {
                    SetStatus("Relay yeniden açıldı: " + why);
                }
            }
            if (!en) {
                Peer av = activeViewer;
                if (av != null && activeViewerViaRelay) {
                    av.Close();
                    SetStatus("Relay bağlantısı kapatıldı: " + why);
                }
                // Incoming sessions are scanned only after some session came through the relay; n
                // counts the ones closed, for the status message.
                if (hostViaRelay) {
                    int n = 0;
                    foreach (HostViewer hv in ViewerSnapshot()) {
                        if (hv.ViaRelay) {
                            try { hv.Peer.Close(); n++; } catch {}
                        }
                    }
                    if (n > 0) SetStatus("Relay oturumları kapatıldı: " + why);
                }
            }
        }

        // ---------------- UI yardımcıları ----------------

        private static Panel Card(string title, char glyph, out TableLayoutPanel table) {
            // White panel with a one-pixel border drawn on every Paint. The table docks at the top
            // and sizes itself, with an auto-sized label column and a column that takes the rest.
            // The heading is added after the table, so docking puts the heading at the top and the
            // table under it.
            Panel card = new Panel();
            card.BackColor = Color.White; card.Dock = DockStyle.Fill; card.Margin = new Padding(Brand.S(6));
            card.Padding = new Padding(Brand.S(14), Brand.S(10), Brand.S(14), Brand.S(10));
            card.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Color.FromArgb(211, 220, 222))) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
            };
            table = new TableLayoutPanel();
            table.Dock = DockStyle.Top; table.AutoSize = true; table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.ColumnCount = 2;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Panel head = new Panel(); head.Dock = DockStyle.Top; head.Height = Brand.S(32);
            Label t = new Label(); t.Text = title; t.Font = Brand.UI(11f, true);
            t.ForeColor = Brand.TealDark; t.Dock = DockStyle.Fill;
            t.TextAlign = ContentAlignment.MiddleLeft;
            head.Controls.Add(t);
            Image gly = Brand.Glyph(glyph, Brand.Teal, Brand.S(20));
            if (gly != null) {
                PictureBox pb = new PictureBox(); pb.Image = gly;
                pb.SizeMode = PictureBoxSizeMode.CenterImage;
                pb.Dock = DockStyle.Left; pb.Width = Brand.S(30);
                head.Controls.Add(pb);
            }
            card.Controls.Add(table); card.Controls.Add(head);
            return card;
        }

        /// <summary>
        /// Appends one auto-sized row; RowCount++ returns the old count, which becomes the row
        /// index. With a label, the label goes in column 0 and the control in column 1, and a
        /// control with the default Top|Left anchor is stretched across its cell. Without a label
        /// the control spans both columns.
        /// </summary>
        internal static void Row(TableLayoutPanel t, string label, Control c) {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (label != null) {
                Label l = new Label(); l.Text = label; l.AutoSize = true; l.Anchor = AnchorStyles.Left;
                l.ForeColor = Color.FromArgb(85, 96, 101);
                l.Margin = new Padding(0, Brand.S(4), Brand.S(10), Brand.S(4));
                t.Controls.Add(l, 0, r);
                if (c.Anchor == (AnchorStyles.Top | AnchorStyles.Left)) c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                c.Margin = new Padding(0, Brand.S(2), 0, Brand.S(2));
                t.Controls.Add(c, 1, r);
            } else {
                c.Margin = new Padding(0, Brand.S(4), 0, Brand.S(2));
                t.Controls.Add(c, 0, r); t.SetColumnSpan(c, 2);
            }
        }

        internal static TextBox Field(string text) {
            return new TextBox {
                Text = text, BorderStyle = BorderStyle.FixedSingle,
                Font = Brand.UI(10f),
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
        }

        /// <summary>
        /// The field gets 100 percent minus the buttons' shares: two buttons at 15 leave 70
        /// percent, and WithButton's single 30 also leaves 70. Each button fills its cell with a
        /// small gap to the left.
        /// </summary>
        private static Control WithButtons(Control field, Button[] btns, float[] pcts) {
            float total = 0;
            foreach (float p in pcts) total += p;
            TableLayoutPanel t = new TableLayoutPanel();
            t.ColumnCount = 1 + btns.Length;
            t.RowCount = 1;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f - total));
            foreach (float p in pcts) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, p));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            t.Height = Brand.S(30);
            t.Margin = new Padding(0); t.Padding = new Padding(0);
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            field.Margin = new Padding(0);
            t.Controls.Add(field, 0, 0);
            for (int i = 0; i < btns.Length; i++) {
                btns[i].Dock = DockStyle.Fill;
                btns[i].Margin = new Padding(Brand.S(4), Brand.S(2), 0, Brand.S(2));
                t.Controls.Add(btns[i], i + 1, 0);
            }
            return t;
        }

        private static Control WithButton(Control field, Button b) {
            return WithButtons(field, new Button[]{b}, new float[]{30f});
        }

        /// <summary>
        /// The clipboard can be held by another process; any failure only shows a status message.
        /// </summary>
        private void CopyText(string text, string msg) {
            try { Clipboard.SetText(text); SetStatus(msg); } catch { SetStatus("Panoya erişilemedi."); }
        }

        /// <summary>
        /// Only non-empty text, trimmed, replaces the box content; an empty or non-text clipboard
        /// leaves the box as it is.
        /// </summary>
        private void PasteInto(TextBox box) {
            try {
                if (!Clipboard.ContainsText()) return;
                string t = Clipboard.GetText().Trim();
                if (t.Length > 0) box.Text = t;
            } catch { SetStatus("Panoya erişilemedi."); }
        }

        private static FlowLayoutPanel Flow() {
            return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Margin = new Padding(0) };
        }

        /// <summary>
        /// Lists only IPv4 addresses, each followed by three spaces; it gives an empty string when
        /// there are none and "?" when the name lookup fails.
        /// </summary>
        private static string LocalIps() {
            try {
                StringBuilder sb = new StringBuilder();
                foreach (IPAddress a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) sb.Append(a + "   ");
                return sb.ToString();
            } catch { return "?"; }
        }

        internal static string RandomDigits(int n) {
            // Byte values 250 to 255 are thrown away, so the 250 accepted values map 25 times onto
            // each digit: a byte of 137 gives '7', 249 gives '9'.
            System.Security.Cryptography.RandomNumberGenerator rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] b = new byte[1];
            StringBuilder sb = new StringBuilder();
            while (sb.Length < n) {
                rng.GetBytes(b);
                if (b[0] >= 250) continue; // mod önyargısını önler
                sb.Append((char)('0' + (b[0] % 10)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Setting Text fires TextChanged, so curPw and new handshakes use the new password at
        /// once.
        /// </summary>
        private void NewPassword() {
            txtPw.Text = RandomDigits(6);
            SetStatus("Çok sayıda hatalı deneme: şifre yenilendi.");
        }

        private static string LoadId() { return Settings.LoadId(); }
        private static void SaveId(string id) { Settings.SaveId(id); }

        private static void Kill(TcpClient c) { if (c != null) { try { c.Close(); } catch {} } }

        private void SetUnattChecked(bool v) {
            unattBusy = true; chkUnatt.Checked = v; unattBusy = false;
        }

        /// <summary>
        /// When checked, it reuses the stored fixed password or asks for one; cancelling the dialog
        /// or a failed save unchecks the box again through SetUnattChecked. When unchecked, the
        /// disabled state is saved if a password exists, and the in-memory flag is cleared in any
        /// case, so HandleIncoming stops offering the fixed password even if saving failed.
        /// </summary>
        private void OnUnattendedChanged() {
            if (unattBusy) return;
            if (chkUnatt.Checked) {
                string pw = Settings.UnattendedPw;
                if (pw == null) {
                    pw = PwDialog.Ask(this);
                    if (pw == null) { SetUnattChecked(false); return; }
                }
                if (!Settings.SetUnattended(pw, true)) {
                    MessageBox.Show(this, "Ayar kaydedilemedi (izin yok). Programı yönetici olarak ya da hizmet penceresinden açıp tekrar deneyin.", "solvaTor");
                    SetUnattChecked(false); return;
                }
                SetStatus("Katılımsız erişim AÇIK: sabit şifreyi bilen kişi onaysız bağlanabilir.");
                // The service is offered only when it is not installed yet, and installing goes
                // through the same ToggleService path as the status bar button.
                if (!SvcInstaller.IsInstalled() && MessageBox.Show(this,
                        "Bilgisayar başında değilken (kilit ekranı ve yeniden başlatma sonrası dahil) erişebilmek için hizmeti de kurmanız gerekir. Şimdi kurulsun mu?",
                        "solvaTor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) ToggleService();
            } else {
                string pw = Settings.UnattendedPw;
                if (pw != null) Settings.SetUnattended(pw, false);
                Settings.UnattendedEnabled = false;
                SetStatus("Katılımsız erişim kapatıldı.");
            }
        }

        /// <summary>
        /// Saves the new fixed password as enabled, then checks the box with the guard set, so
        /// OnUnattendedChanged does not run again.
        /// </summary>
        private void SetUnattendedPassword() {
            string pw = PwDialog.Ask(this);
            if (pw == null) return;
            if (!Settings.SetUnattended(pw, true)) {
                MessageBox.Show(this, "Ayar kaydedilemedi (izin yok). Programı yönetici olarak ya da hizmet penceresinden açıp tekrar deneyin.", "solvaTor");
                return;
            }
            SetUnattChecked(true);
            SetStatus("Sabit şifre güncellendi, katılımsız erişim açık.");
        }

        // ---------------- Adres defteri ----------------

        private void OpenAddressBook() {
            // An entry made only of digits and spaces is taken as a relay ID, anything else as an
            // address. The checkbox is set before the text, so the target's TextChanged handler
            // formats by the new mode. A stored password replaces the field only when it is not
            // empty.
            using (AddressBookForm f = new AddressBookForm(txtTarget.Text.Trim())) {
                if (f.ShowDialog(this) != DialogResult.OK || f.SelectedId == null) return;
                bool digits = true;
                foreach (char c in f.SelectedId) if (!((c >= '0' && c <= '9') || c == ' ')) digits = false;
                chkViaRelay.Checked = digits;
                txtTarget.Text = f.SelectedId;
                if (!string.IsNullOrEmpty(f.SelectedPw)) txtTPw.Text = f.SelectedPw;
                txtTPw.Focus();
            }
        }

        // ---------------- Hizmet kurulumu ----------------

        private bool WaitForAgent(int seconds) {
            for (int i = 0; i < seconds * 2; i++) {
                if (SvcInstaller.AgentAlive()) return true;
                Application.DoEvents();
                Thread.Sleep(500);
            }
            return SvcInstaller.AgentAlive();
        }

        /// <summary>
        /// svcBusy blocks a second run and keeps EnsureSharing from reopening the port during the
        /// install; the button is disabled until the work ends, even if it throws.
        /// </summary>
        private void ToggleService() {
            if (svcBusy) return;
            svcBusy = true;
            btnSvc.Enabled = false;
            try { ToggleServiceCore(); }
            finally { svcBusy = false; btnSvc.Enabled = true; }
        }

        /// <summary>
        /// Asks for confirmation, then runs the same executable elevated with an install or
        /// uninstall switch and waits for it to exit. Refused elevation shows up as Win32Exception.
        /// The install state is read again afterwards to decide what actually changed.
        /// </summary>
        private void ToggleServiceCore() {
            bool installed = SvcInstaller.IsInstalled();
            string msg = installed
                ? "solvaTor hizmeti kaldırılsın mı?"
                : "UAC (yönetici izni) pencereleri ve kilit ekranı dahil uzaktan tam kontrol için solvaTor, Windows hizmeti olarak kurulacak.\n\n" +
                  "Program 'Program Files\\solvaTor' içine kopyalanır, bilgisayar açılışında otomatik başlar ve sistem yetkisiyle çalışır. Kurulum için yönetici izni istenecek.\n\nDevam edilsin mi?";
            if (MessageBox.Show(this, msg, "solvaTor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                Process p = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    installed ? "--uninstall" : "--install") { Verb = "runas", UseShellExecute = true });
                if (p != null) p.WaitForExit();
            } catch (Win32Exception) {
                MessageBox.Show(this, "Yönetici izni verilmedi.", "solvaTor"); return;
            }
            bool now = SvcInstaller.IsInstalled();
            btnSvc.Text = now ? "UAC desteğini kaldır" : "UAC desteği: hizmeti kur";
            if (now && !installed) {
                // Kurulum başarılı. Biz bir agent değiliz; hizmet artık bu oturumda
                // paylaştığı için yinelenen şifre penceresinden vazgeç, hizmeti beklet.
                StopShare();
                // Holds EnsureSharing off for 90 seconds so this window does not take the port
                // back while the service's agent starts.
                shareRetryAt = DateTime.UtcNow.AddSeconds(90);
                SetStatus("Hizmet kuruldu, sistem yetkili solvaTor açılıyor...");
                // Waits up to 30 seconds for the agent; if none appears, it starts the service
                // when it is not running and waits up to 15 more.
                bool alive = WaitForAgent(30);
                if (!alive) {
                    try {
                        using (ServiceController sc = new ServiceController(AgentService.Name)) {
                            if (sc.Status != ServiceControllerStatus.Running) sc.Start();
                        }
                    } catch { }
                    alive = WaitForAgent(15);
                }
                if (alive) {
                    MessageBox.Show(this, "Hizmet kuruldu. Bu pencere kapanacak; sistem yetkili solvaTor penceresi açıldı.", "solvaTor");
                    // closing is set before the exit, so handlers that still run do not restart
                    // sharing or show approvals.
                    closing = true;
                    Environment.Exit(0);
                } else {
                    SetStatus("Hizmet kuruldu; otomatik açılış doğrulanamadı.");
                    // The retry hold is dropped so this window takes up sharing again on the next
                    // timer tick.
                    shareRetryAt = DateTime.MinValue;
                    MessageBox.Show(this, "Hizmet kuruldu ancak sistem yetkili solvaTor penceresi otomatik açılamadı.\n\n" +
                        SvcInstaller.Diagnose() +
                        "\n\nBu pencereyi kapatıp solvaTor'i yeniden açabilirsiniz. Hizmet çalıştığı sürece bilgisayar açılışında ve RDP oturumlarında paylaşım penceresi kendiliğinden açılır.",
                        "solvaTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } else if (!now && installed) {
                shareRetryAt = DateTime.MinValue;
                MessageBox.Show(this, "Hizmet kaldırıldı. Programı normal şekilde yeniden açabilirsiniz.", "solvaTor");
            }
        }

        /// <summary>
        /// Safe to call from any thread: from a background thread the label is updated through
        /// BeginInvoke, and errors after the handle is gone are swallowed.
        /// </summary>
        private void SetStatus(string s) {
            try {
                if (InvokeRequired) BeginInvoke((MethodInvoker)(() => { lblStatus.Text = s; }));
                else lblStatus.Text = s;
            } catch {}
        }

        // ---------------- Kurucu (host) ----------------

        private void StartShare(bool interactive) {
            if (sharing || closing) return;
            if (!Program.AgentMode && SvcInstaller.AgentAlive()) {
                shareRetryAt = DateTime.UtcNow.AddSeconds(5);
                string info = "Paylaşım sistem hizmeti tarafından yürütülüyor (şifre için tepsideki solvaTor penceresine bakın). ID: " + txtId.Text;
                if (info != lastShareIssue) {
                    lastShareIssue = info;
                    SetStatus(info);
                    if (lblShareState != null) { lblShareState.Text = "● Paylaşım hizmette (sistem yetkisi)"; lblShareState.ForeColor = Brand.Green; }
                }
                return;
            }
            if (txtPw.Text.Length < 6) { if (interactive) MessageBox.Show(this, "Şifre en az 6 karakter olmalı."); return; }
            TcpListener l = null;
            try {
                l = new TcpListener(IPAddress.Any, (int)numPort.Value);
                l.Start();
            } catch (Exception ex) {
                if (l != null) { try { l.Stop(); } catch {} }
                // Retries a failed port every 4 seconds in agent mode and every 15 seconds
                // otherwise.
                shareRetryAt = DateTime.UtcNow.AddSeconds(Program.AgentMode ? 4 : 15);
                string info = "Port " + numPort.Value + " açılamadı: " + ex.Message +
                    "  (Başka bir solvaTor penceresi veya hizmeti paylaşımı kullanıyor olabilir.)";
                if (info != lastShareIssue) {
                    lastShareIssue = info;
                    SetStatus(info);
                    if (lblShareState != null) { lblShareState.Text = "● Paylaşım kapalı"; lblShareState.ForeColor = Brand.Danger; }
                }
                if (interactive) MessageBox.Show(this, info, "solvaTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            listener = l;
            sharing = true;
            lastShareIssue = "";
            // MaxValue stops EnsureSharing retries while sharing is on.
            shareRetryAt = DateTime.MaxValue;
            // The relay ID is the displayed ID without spaces: "123 456 789" is registered and
            // saved as "123456789".
            relayAddr = txtRelay.Text.Trim(); relayId = txtId.Text.Replace(" ", "");
            SaveId(relayId);
            new Thread(ListenLoop) { IsBackground = true }.Start();
            string why;
            relayEnabled = License.AllowRelay(out why);
            if (relayAddr.Length > 0 && relayId.Length > 0) {
                new Thread(StartRelaySlots) { IsBackground = true }.Start();
            }
            if (lblShareState != null) { lblShareState.Text = "● Paylaşıma hazır"; lblShareState.ForeColor = Brand.Green; }
            if (relayEnabled) SetStatus("Paylaşım açık. Doğrudan: IP:" + numPort.Value + (relayAddr.Length > 0 ? "   Relay ID: " + relayId : ""));
            else SetStatus("Yerel paylaşım açık (IP:" + numPort.Value + "). Relay kapalı: " + why);
        }

        /// <summary>
        /// sharing is cleared first so every loop stops at its next check. Stopping the listener
        /// unblocks AcceptTcpClient, and closing the relay sockets unblocks the slots' reads,
        /// before the viewers are closed and the broadcast flag is cleared; a changed resolution is
        /// restored last.
        /// </summary>
        private void StopShare() {
            sharing = false;
            try { if (listener != null) listener.Stop(); } catch {}
            listener = null;
            Kill(relayClient); relayClient = null;
            lock (relaySlotClients) {
                foreach (TcpClient c in relaySlotClients) Kill(c);
                relaySlotClients.Clear();
            }
            KickAllViewers();
            StopBroadcast();
            if (resApplied) { Display.Restore(); resApplied = false; }
            if (lblShareState != null) { lblShareState.Text = "● Paylaşım kapalı"; lblShareState.ForeColor = Brand.Gray; }
            SetStatus("Paylaşım kapalı.");
        }

        /// <summary>
        /// Each accepted client is handled on its own thread. An accept error while still sharing
        /// is retried after 500 ms; after StopShare the error ends the loop.
        /// </summary>
        private void ListenLoop() {
            while (sharing) {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { if (!sharing) break; Thread.Sleep(500); continue; }
                new Thread(() => HandleIncoming(c, null)) { IsBackground = true }.Start();
            }
        }

        // Relay'e birkaç bekleyen slot açık tut (bağlantı isteği gelince eşleşir)
        private void StartRelaySlots() {
            for (int i = 0; i < RelaySlots; i++)
                new Thread(RelaySlotLoop) { IsBackground = true, Name = "solvaTor-RelaySlot" + i }.Start();
        }

        /// <summary>
        /// Each pass re-reads relayAddr, connects to port 7771, sends "HOST" with the ID and waits
        /// for "GO". On GO the session runs inline, so this slot is busy until it ends; any other
        /// reply waits 5 seconds and errors wait 3. The socket is always removed from the list and
        /// closed; rc may still be null there, which Remove and Kill both accept.
        /// </summary>
        private void RelaySlotLoop() {
            while (sharing) {
                if (!relayEnabled) { Thread.Sleep(2500); continue; }
                TcpClient rc = null;
                try {
                    rc = Net.Connect(relayAddr, 7771);
                    lock (relaySlotClients) relaySlotClients.Add(rc);
                    rc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    NetworkStream s = rc.GetStream();
                    Net.WriteLine(s, "HOST " + relayId);
                    string line = Net.ReadLine(s);
                    // A non-null who marks the session as coming through the relay: HandleIncoming
                    // passes it on as viaRelay.
                    if (line == "GO") HandleIncoming(rc, "relay üzerinden");
                    else Thread.Sleep(5000);
                } catch { if (sharing) Thread.Sleep(3000); }
                finally {
                    lock (relaySlotClients) relaySlotClients.Remove(rc);
                    Kill(rc);
                }
            }
        }

        /// <summary>
        /// Closing a peer ends its Loop, so each RunHostSession removes its own viewer and updates
        /// the window.
        /// </summary>
        private void KickAllViewers() {
            HostViewer[] snap = ViewerSnapshot();
            foreach (HostViewer hv in snap) { try { hv.Peer.Close(); } catch {} }
            if (snap.Length > 0) SetStatus(snap.Length + " bağlantı kesildi.");
        }

        /// <summary>
        /// who is null for direct connections and is then filled from the remote address; a relay
        /// slot passes a label instead, which also makes autoReply, and so viaRelay, true.
        /// HostHandshake is given the session password first and the fixed password second (null
        /// when unattended access is off); a negative result is a failure and 1 means the fixed
        /// password matched, which skips approval.
        /// </summary>
        private void HandleIncoming(TcpClient c, string who) {
            bool autoReply = who != null;
            SecureChannel ch = null;
            try {
                if (who == null) {
                    try { who = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); } catch { who = "bilinmeyen adres"; }
                }
                // The 15-second receive timeout covers only the handshake; the approval wait below
                // does not read from the socket.
                c.ReceiveTimeout = 15000; c.NoDelay = true; Net.KeepAlive(c);
                ch = new SecureChannel(c.GetStream());
                string unattPw = Settings.UnattendedEnabled ? Settings.UnattendedPw : null;
                int mode = ch.HostHandshake(new string[] { curPw, unattPw });
                if (mode < 0) {
                    // Every fifth failure (5th, 10th, …) renews the session password. The failing
                    // connection is held open n seconds, capped at 30, before it closes: the 3rd
                    // failure waits 3 seconds, the 40th waits 30.
                    int n = Interlocked.Increment(ref fails);
                    if (n % 5 == 0) { try { BeginInvoke((MethodInvoker)NewPassword); } catch {} }
                    Thread.Sleep(Math.Min(n, 30) * 1000);
                    return;
                }
                bool unattended = mode == 1;
                // Onayı tek sıralayıcı kuyruk üzerinden al (çok sayıda eşzamanlı
                // talepte tekmeler/modal pencere birikmesin).
                bool approved = unattended;
                // The request carries the view-only setting at this moment to the dialog. The
                // thread waits at most 170 seconds; after a timeout Ok is still false, so the
                // viewer is refused.
                if (!unattended) {
                    ApprovalRequest ar = new ApprovalRequest();
                    ar.Who = who;
                    ar.ViewOnly = viewOnly;
                    try {
                        BeginInvoke((MethodInvoker)(() => EnqueueApproval(ar)));
                    } catch { ar.Ok = false; ar.Done.Set(); }
                    ar.Done.Wait(TimeSpan.FromSeconds(170));
                    approved = ar.Ok;
                    try {
                        if (Visible && WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    } catch {}
                }
                if (!approved) { ch.Send(Peer.TDeny, null); return; }
                // The receive timeout is removed for the session, since long quiet periods are
                // normal once connected.
                c.ReceiveTimeout = 0;
                ch.Send(Peer.TAccept, null); // KABUL
                // An accepted session resets the failure count, so later delays start from 1
                // second again.
                fails = 0;
                RunHostSession(ch, who, unattended, autoReply);
            } catch {
            } finally {
                // The channel is disposed and the socket closed whatever happened, and the window
                // updates the viewer count on the UI thread.
                if (ch != null) ch.Dispose();
                Kill(c);
                try { BeginInvoke((MethodInvoker)HostEnded); } catch {}
            }
        }

        /// <summary>
        /// With viewers still connected it only shows the count. With none left it resets the
        /// title, status bar colour and kick button, and clears hostViaRelay.
        /// </summary>
        private void HostEnded() {
            int n = ViewerCount;
            if (n > 0) { lblStatus.Text = n + " izleyici bağlı" + (viewOnly ? "  (sadece izleme)" : ""); btnKick.Enabled = true; return; }
            hostViaRelay = false;
            Text = "solvaTor";
            statusBar.BackColor = Brand.Dark;
            btnKick.Enabled = false;
            if (sharing) lblStatus.Text = "Paylaşım açık, bağlantı bekleniyor.";
        }

        /// <summary>
        /// Builds the Peer and its message handler: mouse and key input are dropped in view-only
        /// mode, quality is clamped (5 becomes 10, 200 becomes 95), and a resolution request goes
        /// to the thread pool so Display.Apply does not hold up the receive loop. After registering
        /// the viewer and turning the window red, peer.Loop blocks until the connection ends;
        /// cleanup then removes the viewer and restores the resolution if it was the last.
        /// </summary>
        private void RunHostSession(SecureChannel ch, string who, bool unattended, bool viaRelay) {
            Peer peer = new Peer(ch, this, (string s) => { SetStatus(s); });
            peer.PrimeClipboard();
            HostViewer hv = new HostViewer();
            hv.Peer = peer; hv.ViaRelay = viaRelay;
            hv.Who = who + (unattended ? "  [katılımsız]" : "");
            hv.Quality = quality;

            peer.Handler = delegate(byte t, byte[] p) {
                try {
                    if (t == Peer.TMouse && !viewOnly) ApplyMouse(p);
                    else if (t == Peer.TKey && !viewOnly) ApplyKey(p);
                    else if (t == Peer.TQuality && p.Length > 0) hv.Quality = Math.Max(10, Math.Min(95, (int)p[0]));
                    else if (t == Peer.TReqFull) hv.NeedsFull = true;
                    else if (t == Peer.TRes && !viewOnly && p != null && p.Length >= 8) {
                        // Bytes 0–3 of the payload are the width and bytes 4–7 the height, read
                        // with BitConverter.
                        int w = BitConverter.ToInt32(p, 0);
                        int h = BitConverter.ToInt32(p, 4);
                        ThreadPool.QueueUserWorkItem(delegate { try { ChangeRemoteResolution(peer, w, h); } catch { } });
                    }
                    else if (t == Peer.TBye) peer.Close();
                } catch { }
            };
            // Incoming transfers from the viewer are allowed only while view-only mode is off,
            // checked at each use.
            peer.AllowIncoming = delegate { return !viewOnly; };
            ViewerEkle(hv);
            // Once set, hostViaRelay stays true until HostEnded finds no viewers.
            hostViaRelay = hostViaRelay || viaRelay;
            BeginInvoke((MethodInvoker)(() => {
                int n = ViewerCount;
                Text = "solvaTor  —  ● UZAKTAN BAĞLANTI AKTİF (" + hv.Who + ")";
                statusBar.BackColor = Brand.Danger;
                lblStatus.Text = n + " izleyici bağlı" + (n > 1 ? "  — son: " + hv.Who : ": " + hv.Who)
                    + (viewOnly ? "  (sadece izleme)" : "");
                btnKick.Enabled = true;
            }));

            peer.Loop();

            peer.Close();
            ViewerCikar(hv);
            if (ViewerCount == 0 && resApplied) { Display.Restore(); resApplied = false; }
            try { BeginInvoke((MethodInvoker)HostEnded); } catch {}
        }

        /// <summary>
        /// A null error means Display.Apply succeeded; resApplied is set only for positive sizes.
        /// If the viewer left or sharing stopped during the change, the resolution is restored at
        /// once. The reply holds a success byte, the resulting width and height, and the error text
        /// written as a BinaryWriter string, and forceFull makes the next frame cover the whole
        /// screen.
        /// </summary>
        private void ChangeRemoteResolution(Peer peer, int w, int h) {
            if (!sharing) return;
            string err = Display.Apply(w, h);
            if (err == null) resApplied = w > 0 && h > 0;
            if (!peer.Alive || !sharing) { Display.Restore(); resApplied = false; }
            forceFull = true;
            int sw = Display.Width, sh = Display.Height;
            try {
                using (MemoryStream ms = new MemoryStream()) {
                    BinaryWriter bw = new BinaryWriter(ms);
                    bw.Write(err == null ? (byte)1 : (byte)0);
                    bw.Write(sw); bw.Write(sh); bw.Write(err ?? "");
                    bw.Flush();
                    peer.Post(Peer.TResAck, ms.ToArray());
                }
            } catch { }
            SetStatus(err == null ? "Uzak çözünürlük: " + sw + " × " + sh : err);
        }

        // ---------------- Ekran yayını ----------------
        private void StartBroadcast() {
            // A second call while running does nothing. A new thread replaces broadcastThread, and
            // an older loop that is still finishing sees that it has been replaced and exits.
            lock (broadcastLock) {
                if (broadcastRunning) return;
                broadcastRunning = true;
                forceFull = true;
                broadcastThread = new Thread(BroadcastLoop);
                broadcastThread.IsBackground = true;
                broadcastThread.Name = "solvaTor-Broadcast";
                broadcastThread.Start();
            }
        }

        /// <summary>
        /// Only clears the flag; the loop sees it at its next iteration and ends.
        /// </summary>
        private void StopBroadcast() {
            lock (broadcastLock) { broadcastRunning = false; }
        }

        /// <summary>
        /// One pass per iteration: ping idle viewers, attach to the input desktop, capture the
        /// primary screen with two fallbacks for black frames, hold back short black runs, diff
        /// against the previous frame, then encode and send a region to each viewer. Each pass aims
        /// at 50 ms, about 20 frames a second.
        /// </summary>
        private void BroadcastLoop() {
            Bitmap prev = null, lastGood = null;
            forceFull = true;
            int blackStreak = 0;
            // Counts processed frames; IsBlackFrame treats frames 0 to 5 as not black, and skipped
            // black frames do not count.
            int fc = 0; // frame sayacı
            DateTime lastKeepalive = DateTime.UtcNow;

            IntPtr desktopHwnd = IntPtr.Zero;
            try {
                desktopHwnd = Native.GetDesktopWindow();

                // The loop ends when stopped, when a newer loop has replaced it, or when no viewer
                // remains.
                while (broadcastRunning && broadcastThread == Thread.CurrentThread && ViewerCount > 0) {
                    Stopwatch sw = Stopwatch.StartNew();
                    Bitmap cur = null;
                    HostViewer[] liste = ViewerSnapshot();
                    if (liste.Length == 0) break;

                    // 4 sn boşta kalan her istemciye ping (canlılık kontrolü)
                    if ((DateTime.UtcNow - lastKeepalive).TotalSeconds >= 4) {
                        foreach (HostViewer lv in liste) {
                            try { lv.Peer.Post(Peer.TPing, null); }
                            catch { lv.Peer.Close(); }
                        }
                        lastKeepalive = DateTime.UtcNow;
                    }

                    try {
                        // When Desk.Attach reports true, the next frame is sent whole.
                        if (Desk.Attach()) forceFull = true;
                        Rectangle bounds = PrimaryBounds();
                        // A new bitmap is made each pass at the current bounds; when the size
                        // changes, the prev.Size comparison below forces a full frame.
                        cur = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                        bool captured = false;
                        using (Graphics g = Graphics.FromImage(cur)) {
                            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                        }
                        bool black = IsBlackFrame(cur, fc);

                        // Katılımsız oturumda kilit ekranında CopyFromScreen sürekli siyah dönerse
                        // PrintWindow ile fallback dene.
                        if (black && desktopHwnd != IntPtr.Zero) {
                            using (Graphics g = Graphics.FromImage(cur)) {
                                IntPtr hdc = g.GetHdc();
                                try {
                                    // captured only tells whether the frame is checked again; a
                                    // failed PrintWindow leaves the first capture in place.
                                    if (Native.PrintWindow(desktopHwnd, hdc, 2u))
                                        captured = true;
                                } finally { g.ReleaseHdc(hdc); }
                            }
                            if (captured) black = IsBlackFrame(cur, fc);
                        }

                        // PrintWindow de siyah dönerse masaüstü DC'sinden BitBlt ile kopyala.
                        if (black && desktopHwnd != IntPtr.Zero) {
                            // Third attempt, copying from the desktop window's DC; the DC is
                            // released in every case where it was obtained.
                            IntPtr wdc = Native.GetDCEx(desktopHwnd, IntPtr.Zero, 0x403u);
                            if (wdc != IntPtr.Zero) {
                                using (Graphics g = Graphics.FromImage(cur)) {
                                    IntPtr hdc = g.GetHdc();
                                    try {
                                        Native.BitBlt(hdc, 0, 0, bounds.Width, bounds.Height, wdc, 0, 0, 0x00CC0020u);
                                        captured = true;
                                    } finally { g.ReleaseHdc(hdc); }
                                }
                                Native.ReleaseDC(desktopHwnd, wdc);
                            }
                            if (captured) black = IsBlackFrame(cur, fc);
                        }

                        // When an earlier good frame exists, up to 29 black frames in a row are
                        // skipped, 100 ms each, about 3 seconds plus capture time. From the 30th
                        // on, black frames are sent as full frames. Without any good frame yet, a
                        // black frame is sent at once. Skipped frames bypass the 50 ms pacing and
                        // do not advance fc.
                        if (black) {
                            blackStreak++;
                            // İlk siyah karelerde yayını kesme, son iyi kare ekranda kalsın
                            if (lastGood != null && blackStreak < 30) {
                                forceFull = true; // fallback zinciri sürsün
                                cur.Dispose(); cur = null;
                                Thread.Sleep(100);
                                continue;
                            }
                            if (blackStreak >= 30) forceFull = true; // tam kare gönder
                        } else {
                            blackStreak = 0;
                            if (lastGood != null) lastGood.Dispose();
                            // lastGood is a separate copy, since cur becomes prev and is later
                            // disposed.
                            lastGood = new Bitmap(cur);
                        }
                        Rectangle full;
                        // A full frame is sent for the first frame, on request or when the screen
                        // size changed; otherwise only the changed area.
                        if (prev == null || forceFull || prev.Size != cur.Size) {
                            forceFull = false;
                            full = new Rectangle(0, 0, cur.Width, cur.Height);
                        } else full = Img.Diff(prev, cur);
                        // Something is sent when the screen changed or when a viewer asked for a
                        // full frame even though nothing changed.
                        if (!full.IsEmpty || AnyNeedsFull(liste)) {
                            // Encoded JPEGs are cached for this frame by rectangle and quality, so
                            // two viewers at quality 55 receiving the same region share one
                            // encoding.
                            Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
                            Rectangle fullImgRect = new Rectangle(0, 0, cur.Width, cur.Height);
                            foreach (HostViewer hv in liste) {
                                Rectangle rect = hv.NeedsFull ? fullImgRect : full;
                                if (rect.IsEmpty) continue;
                                int q = hv.Quality;
                                string key = rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height + "," + q;
                                byte[] jpg;
                                if (!cache.TryGetValue(key, out jpg)) {
                                    // Cloned to 24-bit before encoding, and the clone is disposed
                                    // right after.
                                    using (Bitmap sub = cur.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                                        jpg = Img.Jpeg(sub, q);
                                    cache[key] = jpg;
                                }
                                try {
                                    // Frame layout: screen width and height, then region X, Y,
                                    // width and height as Int32 values, then the JPEG bytes, which
                                    // BinaryWriter writes raw without a length.
                                    using (MemoryStream frame = new MemoryStream()) {
                                        BinaryWriter fw = new BinaryWriter(frame);
                                        fw.Write(bounds.Width); fw.Write(bounds.Height);
                                        fw.Write(rect.X); fw.Write(rect.Y);
                                        fw.Write(rect.Width); fw.Write(rect.Height);
                                        fw.Write(jpg);
                                        fw.Flush();
                                        hv.Peer.Ch.Send(Peer.TFrame, frame.ToArray());
                                    }
                                    hv.NeedsFull = false;
                                    lastKeepalive = DateTime.UtcNow;
                                } catch { hv.Peer.Close(); }
                            }
                        }
                        // The current frame becomes the base for the next diff, and fc advances
                        // only here.
                        if (prev != null) prev.Dispose();
                        prev = cur; cur = null;
                        fc++;
                    } catch (System.IO.IOException) {
                        break;
                    } catch (System.Net.Sockets.SocketException) {
                        break;
                    } catch (ObjectDisposedException) {
                        break;
                    } catch {
                        if (cur != null) { cur.Dispose(); }
                        if (prev != null) { prev.Dispose(); prev = null; }
                        Thread.Sleep(500);
                    }

                    // Pacing to 50 ms per pass: 20 ms of work gives a 30 ms sleep, while 50 ms or
                    // more gives none.
                    int sleep = 50 - (int)sw.ElapsedMilliseconds;
                    if (sleep > 0) Thread.Sleep(sleep);
                }
            } finally {
                if (prev != null) { prev.Dispose(); prev = null; }
                if (lastGood != null) { lastGood.Dispose(); lastGood = null; }
                // ViewerEkle may have seen broadcastRunning still true and skipped starting, so
                // this thread starts a fresh loop itself when viewers remain. A loop that a newer
                // one has replaced leaves both to it.
                if (broadcastThread == Thread.CurrentThread) StopBroadcast();
                // Bu arada yeni izleyici eklendiyse yayını yeniden başlat.
                if (broadcastThread == Thread.CurrentThread && sharing && ViewerCount > 0) StartBroadcast();
            }
        }

        /// <summary>
        /// True when at least one viewer in the copy is waiting for a full frame.
        /// </summary>
        private static bool AnyNeedsFull(HostViewer[] liste) {
            foreach (HostViewer hv in liste) if (hv.NeedsFull) return true;
            return false;
        }

        private static Rectangle PrimaryBounds() {
            // Önce Native ekran boyutu; olmazsa Screen.PrimaryScreen, en son 1024×768
            int pw = Native.ScreenW, ph = Native.ScreenH;
            // Native sizes above 1 are used with origin 0,0; the Screen fallback returns its
            // Bounds, including their location.
            if (pw > 1 && ph > 1) return new Rectangle(0, 0, pw, ph);
            try {
                Screen pri = Screen.PrimaryScreen;
                if (pri != null && pri.Bounds.Width > 0 && pri.Bounds.Height > 0)
                    return pri.Bounds;
            } catch { }
            return new Rectangle(0, 0, 1024, 768);
        }

        /// <summary>
        /// Frames 0 to 5 never count as black. Otherwise it samples an even grid of 14 rows by 24
        /// columns, 336 pixels including the edges, and one channel above 10 is enough to call the
        /// frame not black. For a 1080-pixel-high screen the last row sampled is 1079. Bitmaps
        /// smaller than 4 pixels and any failure count as not black.
        /// </summary>
        private static bool IsBlackFrame(Bitmap bmp, int frameCount) {
            if (frameCount <= 5) return false;
            try {
                int w = bmp.Width, h = bmp.Height;
                if (w < 4 || h < 4) return false;
                System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                try {
                    for (int sy = 0; sy < 14; sy++) {
                        int py = (int)((long)sy * (h - 1) / 13);
                        for (int sx = 0; sx < 24; sx++) {
                            int px = (int)((long)sx * (w - 1) / 23);
                            int pix = System.Runtime.InteropServices.Marshal.ReadInt32(bd.Scan0, py * bd.Stride + px * 4);
                            if ((pix & 0xFF) > 10 || ((pix >> 8) & 0xFF) > 10 || ((pix >> 16) & 0xFF) > 10)
                                return false;
                        }
                    }
                    return true;
                } finally { bmp.UnlockBits(bd); }
            } catch { return false; }
        }

        /// <summary>
        /// The payload is a kind byte, a button byte, then X, Y and wheel delta as Int32.
        /// Coordinates are clamped to the primary screen: X 5000 on a 1920-wide screen becomes
        /// 1919. Kinds 1 and 2 pick a flag by button 0, 1 or other, kind 3 passes the delta, and
        /// any other kind gives zero flags, so only the cursor moves. If SendMouse fails, the
        /// cursor is set directly and the event is sent only when there are flags.
        /// </summary>
        private static void ApplyMouse(byte[] p) {
            Desk.Attach();
            using (BinaryReader br = new BinaryReader(new MemoryStream(p))) {
                byte kind = br.ReadByte();
                byte btn = br.ReadByte();
                int x = br.ReadInt32(), y = br.ReadInt32(), delta = br.ReadInt32();
                Rectangle b = PrimaryBounds();
                x = Math.Max(0, Math.Min(b.Width - 1, x));
                y = Math.Max(0, Math.Min(b.Height - 1, y));
                uint flags = 0;
                if (kind == 1) flags = btn == 0 ? 0x0002u : (btn == 1 ? 0x0008u : 0x0020u);
                else if (kind == 2) flags = btn == 0 ? 0x0004u : (btn == 1 ? 0x0010u : 0x0040u);
                else if (kind == 3) flags = 0x0800u;
                int data = kind == 3 ? delta : 0;
                // Önce SendMouse; olmazsa SetCursorPos + mouse_event.
                if (!Native.SendMouse(x, y, flags, data)) {
                    Native.SetCursorPos(x, y);
                    if (flags != 0) Native.mouse_event(flags, 0, 0, data, UIntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// ApplyKey uses this to add the extended-key flag for these keys.
        /// </summary>
        private static bool IsExtended(int vk) {
            // ok tuşları, ins/del/home/end/pgup/pgdn, win, numpad /,
            // numlock, sağ ctrl/alt extended sayılır
            return (vk >= 0x21 && vk <= 0x28) // pgup,pgdn,end,home,ok
                || vk == 0x2D || vk == 0x2E   // ins,del
                || vk == 0x5B || vk == 0x5C   // win
                || vk == 0x6F || vk == 0x90   // numpad /, numlock
                || vk == 0xA3 || vk == 0xA5;  // sağ ctrl, sağ alt
        }

        /// <summary>
        /// Byte 0 is the down flag and an Int32 from byte 1 carries the key, of which only the low
        /// byte is used: 0x1234 gives 0x34. A zero key is ignored. Up events add 2, extended keys
        /// add 1, and the scan code comes from MapVirtualKey.
        /// </summary>
        private static void ApplyKey(byte[] p) {
            Desk.Attach();
            bool down = p[0] != 0;
            int vk = BitConverter.ToInt32(p, 1) & 0xFF;
            if (vk == 0) return;
            uint flags = (uint)(down ? 0 : 2);
            if (IsExtended(vk)) flags |= 1;
            Native.keybd_event((byte)vk, (byte)Native.MapVirtualKey((uint)vk, 0), flags, UIntPtr.Zero);
        }

        // ---------------- Bağlanan (istemci) ----------------

        private void Connect() {
            string target = txtTarget.Text.Trim(), pw = txtTPw.Text, relay = txtRelay.Text.Trim();
            bool viaRelay = chkViaRelay.Checked;
            if (target.Length == 0 || pw.Length == 0) { MessageBox.Show(this, "Hedef ve şifre gerekli."); return; }
            if (viaRelay || !License.IsLocalTarget(target)) {
                string need;
                if (!License.AllowRelay(out need)) { OfferLicense(need); return; }
            }
            btnConn.Enabled = false; SetStatus("Bağlanıyor...");
            new Thread(() => ConnectWorker(target, pw, viaRelay, relay)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Checks relay permission again on the worker thread. Through the relay it sends "VIEW"
        /// and the ID without spaces to port 7771 and needs "OK" back; directly, the target goes to
        /// Net.Connect with 7770 as the port argument. The 180-second timeout for the handshake and
        /// accept is longer than the host's 170-second approval wait.
        /// </summary>
        private void ConnectWorker(string target, string pw, bool viaRelay, string relay) {
            TcpClient c = null;
            try {
                if (viaRelay || !License.IsLocalTarget(target)) {
                    string need;
                    if (!License.AllowRelay(out need))
                        throw new Exception(need + "\nLisans kaydı için üst sağdaki arma düğmesine tıklayın.");
                }
                if (viaRelay) {
                    if (relay.Length == 0) throw new Exception("Relay sunucu adresi gerekli (sağ üstteki 'Relay sunucu' kutusu).");
                    c = Net.Connect(relay, 7771);
                    c.ReceiveTimeout = 15000;
                    NetworkStream s = c.GetStream();
                    Net.WriteLine(s, "VIEW " + target.Replace(" ", ""));
                    string r = Net.ReadLine(s);
                    if (r != "OK") throw new Exception("Bu ID şu an çevrimiçi değil.");
                } else c = Net.Connect(target, 7770);

                c.ReceiveTimeout = 180000;
                SecureChannel ch = new SecureChannel(c.GetStream());
                byte t;
                try {
                    if (!ch.ViewerHandshake(pw)) throw new Exception("Kimlik doğrulama başarısız.");
                    byte[] _unused;
                    t = ch.Receive(out _unused);
                } catch (EndOfStreamException) {
                    throw new Exception("Şifre yanlış veya karşı taraf bağlantıyı kapattı.");
                }
                // Anything but TAccept, including the host's TDeny, is treated as a refusal.
                if (t != Peer.TAccept) throw new Exception("Karşı taraf bağlantıyı reddetti.");
                c.ReceiveTimeout = 0;

                Peer peer = new Peer(ch, this, (string s) => { SetStatus(s); });
                peer.PrimeClipboard();
                activeViewer = peer;
                activeViewerViaRelay = viaRelay;
                ViewerForm vf = null;
                // Invoke waits, so the viewer window and the peer's Handler exist before Loop
                // starts delivering messages.
                Invoke((MethodInvoker)(() => {
                    vf = new ViewerForm(peer, target);
                    peer.Handler = vf.OnMessage;
                    vf.Show();
                }));

                // Başlangıç kalitesini bildir
                peer.Post(Peer.TQuality, new byte[] { 55 });
                SetStatus("Bağlandı: " + target);

                peer.Loop(); // bağlantı kapanınca döner
                peer.Close();
                BeginInvoke((MethodInvoker)(() => {
                    if (vf != null && !vf.IsDisposed) vf.Close();
                    lblStatus.Text = "Bağlantı kapandı.";
                }));
            } catch (Exception ex) {
                string msg = ex.Message;
                try {
                    BeginInvoke((MethodInvoker)(() => {
                        lblStatus.Text = "Hata: " + msg;
                        MessageBox.Show(this, msg, "solvaTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                } catch {}
            } finally {
                // The outgoing session marker is cleared and the socket closed in every case, and
                // the connect button is enabled again on the UI thread.
                activeViewer = null;
                activeViewerViaRelay = false;
                Kill(c);
                try { BeginInvoke((MethodInvoker)(() => btnConn.Enabled = true)); } catch {}
            }
        }
    }
}
