using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolvaTor {
    // Rendezvous server: host waits with its own ID; viewer with same ID arrives → paired sockets get piped.
    // Relay is blind: after pairing it just forwards bytes.
    // Protocol: "HOST <id>" / "VIEW <id>" on first line (UTF-8). Responses: "OK"/"NO"/"FULL", "GO" to the paired host.
    internal static class Relay {
        static readonly Dictionary<string, List<TcpClient>> waiting = new Dictionary<string, List<TcpClient>>();
        const int MaxSlotsPerId = 16;   // max waiting host connections per ID (limits unbounded connections)

        static bool IsAlive(TcpClient c) {
            // Readable with no bytes available means the peer closed the connection. A silent live
            // host counts as alive.
            try { return !(c.Client.Poll(0, SelectMode.SelectRead) && c.Client.Available == 0); }
            catch { return false; }   // closed or bad socket
        }
        static void Kill(TcpClient c) { try { c.Close(); } catch { } }
        // Closes and drops the dead connections in a waiting list.
        static void Prune(List<TcpClient> l) { for (int i = l.Count - 1; i >= 0; i--) if (!IsAlive(l[i])) { Kill(l[i]); l.RemoveAt(i); } }

        public static void Run(int port) {
            var lis = new TcpListener(IPAddress.Any, port);
            lis.Start();
            Console.WriteLine("solvaTor relay dinliyor: " + port);
            while (true) {
                var c = lis.AcceptTcpClient();
                new Thread(Handle) { IsBackground = true }.Start(c);
            }
        }

        static void Handle(object o) {
            var c = (TcpClient)o;
            try {
                // The 10 s timeout only covers the first line. It is reset to 0, meaning no
                // timeout, because hosts wait indefinitely and piped sessions can stay idle.
                c.ReceiveTimeout = 10000;
                c.NoDelay = true;
                var s = c.GetStream();
                var parts = Net.ReadLine(s).Split(' ');
                // The ID must be 1 to 32 characters, and the line must have exactly one space.
                if (parts.Length != 2 || parts[1].Length == 0 || parts[1].Length > 32) { Kill(c); return; }
                c.ReceiveTimeout = 0;
                if (parts[0] == "HOST") {
                    var id = parts[1];
                    lock (waiting) {
                        List<TcpClient> lst;
                        if (!waiting.TryGetValue(id, out lst)) { lst = new List<TcpClient>(); waiting[id] = lst; }
                        // Dead hosts are pruned here and when a viewer looks up this ID; the other
                        // IDs are swept only when the directory reaches its cap.
                        Prune(lst);   // drop dead connections
                        if (lst.Count >= MaxSlotsPerId) { Net.WriteLine(s, "FULL"); Kill(c); return; }   // too many waiting for this ID
                        if (waiting.Count > 5000)
                            foreach (var k in new List<string>(waiting.Keys)) {
                                var l = waiting[k];
                                Prune(l);
                                if (l.Count == 0 && k != id) waiting.Remove(k);
                            }
                        // Distinct IDs are capped at 5000. A list created just for this request is
                        // removed so it does not stay in the directory.
                        if (waiting.Count > 5000) { if (lst.Count == 0) waiting.Remove(id); Kill(c); return; }   // abuse: do not let directory grow
                        // The socket stays open after Handle returns, and the waiting list now
                        // owns it.
                        lst.Add(c);
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " HOST kayıt: " + id + " yuva=" + lst.Count);
                        // Paired when a viewer arrives.
                    }
                } else if (parts[0] == "VIEW") {
                    var id = parts[1];
                    TcpClient host = null;
                    lock (waiting) {
                        List<TcpClient> lst;
                        if (waiting.TryGetValue(id, out lst)) {
                            // The oldest live host is taken first. Dead ones found along the way
                            // are closed.
                            while (lst.Count > 0) { var h = lst[0]; lst.RemoveAt(0); if (IsAlive(h)) { host = h; break; } Kill(h); }
                            if (lst.Count == 0) waiting.Remove(id);
                        }
                    }
                    if (host == null) { Net.WriteLine(s, "NO"); Kill(c); return; }
                    try { Net.WriteLine(s, "OK"); } catch { Kill(host); throw; }
                    // The host receives GO only after the viewer has been told OK.
                    try { Net.WriteLine(host.GetStream(), "GO"); } catch { Kill(host); throw; }
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " oturum eşleşti: " + id);
                    // There is one pump per direction. When either ends, Pump closes both sockets,
                    // which ends the other pump.
                    new Thread(() => Pump(c, host)) { IsBackground = true }.Start();
                    Pump(host, c);
                } else { Kill(c); }
            } catch { Kill(c); }
        }

        static void Pump(TcpClient from, TcpClient to) {
            try {
                var buf = new byte[64 * 1024];
                var a = from.GetStream();
                var b = to.GetStream();
                int n;
                while ((n = a.Read(buf, 0, buf.Length)) > 0) b.Write(buf, 0, n);
            } catch { } finally { Kill(from); Kill(to); }
        }
    }
}
