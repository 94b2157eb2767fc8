using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SolvaTor {
    // Full peer: sends own clipboard/files, receives remote ones. T* constants are wire types.
    internal sealed class Peer {
        public const byte TFrame = 1;      // image bytes          -> show
        public const byte TMouse = 2;      // mouse event          -> send only
        public const byte TKey = 3;        // key event            -> send only
        public const byte TClip = 4;       // text clipboard       -> set local
        public const byte TFBegin = 5;     // file meta            -> open target file
        public const byte TFChunk = 6;     // file bytes
        public const byte TFEnd = 7;       // file complete        -> tell user
        public const byte TQuality = 8;    // quality byte         -> adjust
        public const byte TBye = 9;
        public const byte TReqFull = 10;   // request full frame     -> keyframe
        public const byte TAccept = 11;    // host     -> viewer : kabul et
        public const byte TDeny = 12;      // host     -> viewer : reddet
        public const byte TCFBegin = 13;   // files in clipboard -> meta: count + (name,size)*
        public const byte TCFChunk = 14;   // file bytes of clipboard files
        public const byte TCFEnd = 15;
        public const byte TRes = 16;       // int width, int height (0,0 original) -> resolution
        public const byte TResAck = 17;    // ok byte, int width, int height, error text -> resolution ack
        public const byte TPing = 18;      // keep-alive, no payload
        public const byte TClipAck = 19;   // ulong clipboard hash -> remote wrote the text

        /// <summary>
        /// 50L * 1024 * 1024 = 52,428,800 bytes. This is the limit for the sum of all file sizes in
        /// one clipboard transfer. The sender checks it in SendClipFiles and the receiver checks it
        /// in TCFBegin.
        /// </summary>
        const long MaxClipFiles = 50L * 1024 * 1024; // incoming clipboard file size cap (bytes)

        public readonly SecureChannel Ch;
        readonly Control ui;                     // for thread-safe Send (Post)
        readonly Action<string> info;

        // Outgoing message queue
        readonly BlockingCollection<KeyValuePair<byte, byte[]>> q =
            new BlockingCollection<KeyValuePair<byte, byte[]>>();
        /// <summary>
        /// A Close on another thread clears this flag, and the chunk loops in the sender threads
        /// then stop.
        /// </summary>
        public volatile bool Alive = true;
        public Action<byte, byte[]> Handler;
        public Func<bool> AllowIncoming; // false iken: dosya alınmaz

        // Last clipboard text seen or written
        string lastClip = "";
        // Clipboard files being received.
        List<string> cfNames, cfPaths;
        List<long> cfSizes;
        string cfDir;
        int cfIdx;
        long cfLeft;
        FileStream cfs;
        uint lastClipSeq;
        // Clipboard text exchange state.
        string pendingIncoming;        // Incoming text not yet written to the local clipboard
        string waitingAck;             // Kept while waiting for the remote confirm
        DateTime waitingAckAt;
        int waitingAckTries;

        public Peer(SecureChannel ch, Control ui, Action<string> info) {
            Ch = ch; this.ui = ui; this.info = info;
            new System.Threading.Thread(SendLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// There is only one consumer, so queued messages go out in Post order. The first Send
        /// exception ends the session.
        /// </summary>
        void SendLoop() {
            try { foreach (var m in q.GetConsumingEnumerable()) Ch.Send(m.Key, m.Value); }
            catch { Alive = false; }   // send error → session ends
        }
        /// <summary>
        /// Once Close has called CompleteAdding, posted messages are dropped. An Add that races
        /// with CompleteAdding throws, and that exception is swallowed here.
        /// </summary>
        public void Post(byte type, byte[] payload) {
            try { if (!q.IsAddingCompleted) q.Add(new KeyValuePair<byte, byte[]>(type, payload)); } catch { }
        }

        /// <summary>
        /// WaitOne returns after 2.5 s even if the delegate has not run yet. The delegate still
        /// runs later on the UI thread.
        /// </summary>
        void InvokeWait(MethodInvoker m) {
            var ar = ui.BeginInvoke(m);              // runs on the UI thread
            ar.AsyncWaitHandle.WaitOne(2500);        // wait for completion but do not freeze
        }
        void Note(string s) {
            if (info != null) { try { ui.BeginInvoke(info, s); } catch { } }
        }

        public void Loop() {
            try {
                while (Alive) {
                    byte[] p;
                    byte t = Ch.Receive(out p);
                    // A malformed payload, such as a BinaryReader reading past the end, only loses
                    // that message. The loop ends only when Receive fails.
                    try { Dispatch(t, p); } catch { }   // handle errors do not end loop
                }
            } catch (Exception e) {
                if (Alive) AgentService.Log("Bağlantı döngüsü bitti: " + e.GetType().Name + ": " + e.Message);
            }
            // This closes any half-written file handles. Partially received files stay on disk.
            Alive = false; CloseFile(); CloseClipFile();
        }

        public void Close() {
            if (Alive) {
                try {
                    // With one frame skipped, frame 0 is the method that called Close.
                    var f = new StackTrace(1, false).GetFrame(0);   // who triggered the close
                    AgentService.Log("Bağlantı kapatılıyor (çağıran: " + (f != null ? f.GetMethod().Name : "?") + ")");
                } catch { }
            }
            // Alive is cleared before Dispose, so the receive loop's catch does not log the
            // failure caused by the disposed channel.
            Alive = false; try { Ch.Send(TBye, null); } catch { } try { q.CompleteAdding(); } catch { } Ch.Dispose();
        }

        void Dispatch(byte t, byte[] p) {
            // Do not accept files or clipboard files while incoming transfers are not allowed.
            if (((t >= TFBegin && t <= TFEnd) || (t >= TCFBegin && t <= TCFEnd))
                && AllowIncoming != null && !AllowIncoming()) return;
            switch (t) {
                case TClip:
                    // Text over 2,000,000 bytes is ignored and gets no ack, so the sender resends
                    // it and then gives up.
                    if (p.Length > 2000000) return;
                    // The clipboard may be busy: try writing on the UI thread now (waits up to 2.5 s)
                    // and keep retrying on each poll until it succeeds; success is acknowledged to the sender.
                    pendingIncoming = Encoding.UTF8.GetString(p);
                    try { InvokeWait(RetryIncomingClip); } catch { }
                    break;
                case TClipAck:
                    // The ack must be exactly the 8 bytes of a ulong hash. An ack for an older
                    // text fails to match once waitingAck holds a newer one.
                    if (p != null && p.Length == 8) {
                        ulong h = BitConverter.ToUInt64(p, 0);
                        if (waitingAck != null && h == ClipHash(waitingAck)) {
                            waitingAck = null;   // Remote side write success: do not send this content again
                        }
                    }
                    break;
                case TFBegin:
                    CloseFile();
                    using (var r = new BinaryReader(new MemoryStream(p))) {
                        string name = r.ReadString();
                        rfSize = r.ReadInt64();
                        rfGot = 0;
                        // UniquePath keeps only the file-name part of the sender's name, so
                        // directory parts cannot choose the target folder.
                        rfPath = UniquePath(name);
                    }
                    // If the file appeared after UniquePath checked for it, CreateNew throws. In
                    // that case rf stays null and the following chunks are dropped.
                    rf = new FileStream(rfPath, FileMode.CreateNew, FileAccess.Write);
                    Note("Dosya alınıyor: " + Path.GetFileName(rfPath));
                    break;
                case TFChunk:
                    if (rf != null) {
                        rf.Write(p, 0, p.Length);
                        rfGot += p.Length;
                        // The chunk that crosses the announced size is still written, and then the
                        // file is closed. For size 100 with 64-byte chunks, 128 bytes are written
                        // and the file is closed. The later TFEnd then gives no note.
                        if (rfGot > rfSize) CloseFile();
                    }
                    break;
                case TFEnd: {
                    if (rf != null) { string pth = rfPath; CloseFile(); Note("Dosya alındı: " + pth); }
                    break;
                }
                case TCFBegin: {
                    CloseClipFile();
                    using (var r = new BinaryReader(new MemoryStream(p))) {
                        int n = r.ReadInt32();
                        // This break leaves the switch, so no folder is created. Chunks are then
                        // dropped because cfs is null.
                        if (n <= 0 || n > 200) break;
                        var ns = new List<string>();
                        var ss = new List<long>();
                        long total = 0;
                        for (int i = 0; i < n; i++) {
                            ns.Add(r.ReadString());
                            long sz = r.ReadInt64();
                            // A negative size rejects the whole list. The inner break only leaves
                            // the for loop, so ns = null signals the rejection.
                            if (sz < 0) { ns = null; break; }
                            ss.Add(sz);
                            total += sz;
                        }
                        if (ns == null || total > MaxClipFiles) break;   // too large: won't even accept metadata
                        cfNames = ns; cfSizes = ss;
                    }
                    // Each transfer gets its own folder named by 8 hex characters, so names from
                    // separate transfers never collide.
                    cfDir = Path.Combine(Path.Combine(UserFolders.TempDir(), "solvaTor-pano"), Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.CreateDirectory(cfDir);
                    cfPaths = new List<string>();
                    // -1 because NextClipFile increments before use.
                    cfIdx = -1;
                    NextClipFile();
                    break;
                }
                case TCFChunk:
                    if (cfs != null) {
                        cfs.Write(p, 0, p.Length);
                        cfLeft -= p.Length;
                        // The sender never puts bytes of two files in one chunk. A chunk's bytes
                        // all go into the current file before the next file is opened.
                        if (cfLeft <= 0) NextClipFile();
                    }
                    break;
                case TCFEnd:
                    FinishClipFiles();
                    break;
                default:
                    // Frames, input, quality, ping and other types go to Handler. If Handler is
                    // null they are dropped.
                    if (Handler != null) Handler(t, p);
                    break;
            }
        }

        string rfPath; long rfSize, rfGot; FileStream rf;

        void CloseFile() { if (rf != null) { try { rf.Close(); } catch { } rf = null; } }

        /// <summary>
        /// Example: if "a.txt" exists, the next names tried are "a (1).txt" and then "a (2).txt". A
        /// name like "x\a.txt" becomes "a.txt".
        /// </summary>
        static string UniquePath(string name) {
            // Received by the Documents\solvaTor-Alinan folder; conflicting name gets "(1)".
            name = Path.GetFileName(name);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (name.Length == 0) name = "dosya";
            string dir = Path.Combine(UserFolders.Documents(), "solvaTor-Alinan");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, name), bn = Path.GetFileNameWithoutExtension(name), ex = Path.GetExtension(name);
            int i = 1;
            while (File.Exists(p)) { p = Path.Combine(dir, bn + " (" + i + ")" + ex); i++; }
            return p;
        }

        // Clipboard access: Clip (Win32) first, WinForms as fallback.
        IntPtr OwnerHandle() {
            // Zero is returned until the form handle exists. Reading Handle earlier would create
            // it on the calling thread.
            try { return ui != null && ui.IsHandleCreated ? ui.Handle : IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }
        bool SetClipboardText(string text) {
            if (Clip.SetText(OwnerHandle(), text)) return true;
            // 12 attempts 40 ms apart, about 480 ms, while another process holds the clipboard.
            try { Clipboard.SetDataObject(text, true, 12, 40); return true; } catch { return false; }
        }
        string GetClipboardText() {
            string s = Clip.GetText(OwnerHandle());
            if (s != null) return s;
            try { return Clipboard.GetText(); } catch { return null; }
        }
        static StringCollection GetClipboardFiles() {
            if (!Clip.HasFiles()) return null;
            try { return Clipboard.GetFileDropList(); } catch { return null; }
        }
        static bool SetClipboardFiles(string[] paths) {
            try {
                var d = new DataObject();
                d.SetData(DataFormats.FileDrop, paths);
                Clipboard.SetDataObject(d, true, 12, 40);
                return true;
            } catch { return false; }
        }

        public void PollClipboard() { PollClipboard(false); }

        // force=true: ignore change detection and send the current clipboard content.
        public void PollClipboard(bool force) {
            try {
                RetryIncomingClip();
                RetryOutgoingClip();
                // File list takes priority; the signature keeps the same files from being sent twice.
                var files = GetClipboardFiles();
                if (files != null && files.Count > 0) {
                    var arr = new string[files.Count];
                    files.CopyTo(arr, 0);
                    string sig = FileSig(arr);
                    // If none of the listed files exist, sig is empty and nothing is sent. The
                    // text check is still skipped.
                    if (sig.Length > 0 && (force || sig != lastFileSig)) { lastFileSig = sig; SendClipFiles(arr); }
                    return;                     // do not check text for same clipboard
                }
                string text = GetClipboardText();
                // 500,000 chars encode to at most 1,500,000 UTF-8 bytes, which is under the
                // receiver's 2,000,000-byte limit.
                if (string.IsNullOrEmpty(text) || text.Length > 500000) return;   // empty or large
                // The clipboard sequence number detects changes cheaply;
                // fall back to comparing the text when it is unavailable.
                uint seq = Clip.Seq();
                // When Seq returns 0, the text comparison is used instead.
                bool changed = seq != 0 ? (force || seq != lastClipSeq) : (force || !string.Equals(text, lastClip, StringComparison.Ordinal));
                if (!changed) return;
                if (!force && string.Equals(text, lastClip, StringComparison.Ordinal)) {
                    // Sequence changed but text is the same: if we just wrote it ourselves, update the baseline and do not send.
                    if ((DateTime.UtcNow - lastIncomingWriteAt).TotalSeconds < 1.0) { lastClipSeq = seq; return; }
                }
                lastClipSeq = seq;
                lastClip = text;
                // A new send replaces any text still waiting for an ack and resets its retry
                // count.
                waitingAck = text; waitingAckAt = DateTime.UtcNow; waitingAckTries = 0;
                Post(TClip, Encoding.UTF8.GetBytes(text));
            } catch { }
        }

        /// <summary>
        /// This is called from Dispatch on the UI thread and from every poll. pendingIncoming is
        /// cleared only on success, so a busy clipboard is retried.
        /// </summary>
        void RetryIncomingClip() {
            string ct = pendingIncoming;
            if (ct == null) return;
            if (SetClipboardText(ct)) {
                pendingIncoming = null;
                // Setting this baseline lets the next poll see no change, so the text is not sent
                // back.
                lastClip = ct;
                // This is read after the write, so the baseline is the sequence number our own
                // write produced.
                lastClipSeq = Clip.Seq();
                lastIncomingWriteAt = DateTime.UtcNow;
                // The ack carries the hash of the text that was written. The sender compares it
                // with its waitingAck.
                Post(TClipAck, BitConverter.GetBytes(ClipHash(ct)));
                try { AgentService.Log("clip: gelen metin panoya yazıldı (" + ct.Length + " karakter)"); } catch { }
            }
        }

        // If remote side did not confirm (clipboard busy etc.), try a few more times.
        void RetryOutgoingClip() {
            if (waitingAck == null) return;
            if ((DateTime.UtcNow - waitingAckAt).TotalSeconds < 1.5) return;
            // Resends happen at least 1.5 s apart and are checked only when polls run. After 3
            // resends, making 4 sends in total, the text is abandoned.
            if (waitingAckTries >= 3) { waitingAck = null; return; }
            waitingAckTries++;
            waitingAckAt = DateTime.UtcNow;
            // Resend the text.
            Post(TClip, Encoding.UTF8.GetBytes(waitingAck));
        }

        // Record the current clipboard sequence so existing content is not sent on the next normal poll.
        public void PrimeClipboard() { try { lastClipSeq = Clip.Seq(); } catch { } }
        /// <summary>
        /// 64-bit FNV-1a over UTF-8 bytes. Both sides must hash identically because acks compare
        /// hashes. Null hashes the same as empty.
        /// </summary>
        static ulong ClipHash(string s) {
            ulong h = 14695981039346656037ul;
            var b = Encoding.UTF8.GetBytes(s ?? "");
            for (int i = 0; i < b.Length; i++) { h ^= b[i]; h *= 1099511628211ul; }
            return h;
        }
        string lastFileSig = "";
        // This local timestamp: our own clipboard write "changes" clipboard sequence but must NOT be sent back.
        DateTime lastIncomingWriteAt = DateTime.MinValue;

        // Clipboard file content identity: path + size + last write time (detects unchanged files on the clipboard).
        static string FileSig(string[] paths) {
            var sb = new StringBuilder();
            foreach (var p in paths) {
                try {
                    var fi = new FileInfo(p);
                    // Missing files add nothing. Editing a file changes its size or time, which
                    // changes the signature, so the same paths are sent again.
                    if (fi.Exists) sb.Append(fi.FullName).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append(';');
                } catch { }
            }
            return sb.ToString();
        }
        static string SafeName(string name) {
            name = Path.GetFileName(name);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Same cleanup as UniquePath, without the folder handling.
            return name.Length == 0 ? "dosya" : name;
        }

        // ---- Receiving file clipboard content ----
        void CloseClipFile() { if (cfs != null) { try { cfs.Close(); } catch { } cfs = null; } }

        // Opens next file; 0 length ones created immediately. (CloseClipFile called before.)
        void NextClipFile() {
            CloseClipFile();
            while (true) {
                cfIdx++;
                if (cfNames == null || cfIdx >= cfNames.Count) return;
                string name = SafeName(cfNames[cfIdx]);
                string p = Path.Combine(cfDir, name);
                int i = 1; string bn = Path.GetFileNameWithoutExtension(name), ex = Path.GetExtension(name);
                // Two clipboard files with the same name get "(1)" and so on inside the transfer
                // folder.
                while (File.Exists(p)) { p = Path.Combine(cfDir, bn + " (" + i + ")" + ex); i++; }
                cfPaths.Add(p);
                cfLeft = cfSizes[cfIdx];
                // Only non-empty files wait for chunks. Empty files are created at once and the
                // loop moves on, including any empty files at the end of the list.
                if (cfLeft > 0) { cfs = new FileStream(p, FileMode.CreateNew, FileAccess.Write); return; }
                File.WriteAllBytes(p, new byte[0]);   // empty file
            }
        }

        void FinishClipFiles() {
            CloseClipFile();
            if (cfPaths == null || cfPaths.Count == 0) return;
            // cfPaths is cleared, so a repeated TCFEnd does nothing.
            var arr = cfPaths.ToArray(); cfPaths = null; cfNames = null;
            // The signature is computed before the post so the next poll treats these files as
            // already known and does not send them back.
            string sig = FileSig(arr);
            ui.BeginInvoke(new MethodInvoker(() => {
                if (SetClipboardFiles(arr)) { lastFileSig = sig; Note(arr.Length + " dosya panoya alındı, yapıştırabilirsiniz."); }
                else {
                    var cur = GetClipboardFiles();   // remember the current file list so it is not sent back
                    if (cur != null && cur.Count > 0) { var cs = new string[cur.Count]; cur.CopyTo(cs, 0); lastFileSig = FileSig(cs); }
                    Note("Pano güncellenemedi, dosyalar alındı: " + cfDir);
                }
            }));
        }

        // Files on our clipboard: meta + stream to other side. List and size bounds here.
        void SendClipFiles(string[] paths) {
            var list = new List<FileInfo>(); long total = 0;
            foreach (var p in paths) { try { var fi = new FileInfo(p); if (fi.Exists) { list.Add(fi); total += fi.Length; } } catch { } }
            if (list.Count == 0) return;
            // The limit of 200 matches the receiver's file-count limit. This message is also shown
            // when the count exceeds 200.
            if (list.Count > 200 || total > MaxClipFiles) { Note("Panodaki dosyalar 50 MB'den büyük; büyükleri 'Dosya Gönder' ile gönderin."); return; }
            Note("Panodaki dosyalar karşı tarafa gönderiliyor...");
            // This thread calls Ch.Send directly, bypassing the Post queue.
            new System.Threading.Thread(() => {
                try {
                    var ms = new MemoryStream(); var w = new BinaryWriter(ms);
                    w.Write(list.Count);
                    foreach (var fi in list) { w.Write(fi.Name); w.Write(fi.Length); }
                    w.Flush(); Ch.Send(TCFBegin, ms.ToArray());
                    var buf = new byte[65536];
                    foreach (var fi in list) {
                        using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                            long rem = fi.Length;
                            // When the session ends, the transfer stops mid-file.
                            while (rem > 0 && Alive) {
                                int want = (int)Math.Min(buf.Length, rem);
                                int r = fs.Read(buf, 0, want);
                                if (r <= 0) { r = want; Array.Clear(buf, 0, r); }   // file shorter than announced: keep wire length fixed (zeros)
                                // buf is reused, so each chunk gets its own array of exactly r
                                // bytes.
                                var part = new byte[r]; Buffer.BlockCopy(buf, 0, part, 0, r);
                                Ch.Send(TCFChunk, part);
                                rem -= r;
                            }
                        }
                    }
                    Ch.Send(TCFEnd, null);
                } catch { }
            }) { IsBackground = true }.Start();
        }

        public void SendFileAsync(string path) {
            new System.Threading.Thread(() => {
                try {
                    using (var fs = File.OpenRead(path)) {
                        var meta = new MemoryStream();
                        // The announced size is the length at open time. The receiver closes the
                        // file once more bytes than that arrive.
                        using (var w = new BinaryWriter(meta)) { w.Write(Path.GetFileName(path)); w.Write(fs.Length); }
                        Ch.Send(TFBegin, meta.ToArray());
                        var buf = new byte[65536]; int r;
                        while (Alive && (r = fs.Read(buf, 0, buf.Length)) > 0) { var part = new byte[r]; Buffer.BlockCopy(buf, 0, part, 0, r); Ch.Send(TFChunk, part); }
                        Ch.Send(TFEnd, null);
                    }
                    Note("Dosya gönderildi: " + Path.GetFileName(path));
                } catch (Exception ex) { Note("Dosya gönderilemedi: " + ex.Message); }
            }) { IsBackground = true }.Start();
        }
    }
}
