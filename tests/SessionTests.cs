/*
 * Tests the encrypted session between a host and a viewer joined over loopback sockets. Pair
 * builds the connected socket pair, and Handshake runs the host side of the password handshake on
 * a thread while the caller runs the viewer side. The tests cover an accepted session carrying a
 * frame and a file, a refusal, a wrong password, the fixed password, and a frame corrupted in
 * transit. Settings, the Documents folder and the environment are shared by the whole process, so
 * the assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaTor.Tests
{
    // A host and a viewer joined over loopback the way MainForm.HandleIncoming and ConnectWorker join them.
    public class SessionTests
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port. The listener is stopped before
        /// returning, so the caller can bind that port itself.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Connect succeeds before AcceptTcpClient because the listener queues the pending
        /// connection. Stopping the listener afterwards leaves the accepted socket open.
        /// </summary>
        internal static (TcpClient host, TcpClient viewer) Pair()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var v = new TcpClient();
            v.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            var h = l.AcceptTcpClient();
            l.Stop();
            return (h, v);
        }

        // The host's handshake on its own thread; returns what it matched and the viewer's channel (null on a failed handshake).
        static int Handshake(string[] hostPws, string viewerPw, Action<SecureChannel, int> host, out SecureChannel viewer, Stream viewerStream = null)
        {
            var (h, v) = Pair();
            // The value stays -2 if the host thread has not finished its handshake within the
            // 10-second join.
            int mode = -2;
            var t = new Thread(() =>
            {
                var ch = new SecureChannel(h.GetStream());
                mode = ch.HostHandshake(hostPws);
                // A negative result means no password matched. Disposing the channel ends the
                // stream, so the viewer side can fail with EndOfStreamException, caught below as a
                // failed handshake.
                if (mode < 0) { ch.Dispose(); return; }
                host(ch, mode);
            });
            t.Start();
            viewer = new SecureChannel(viewerStream ?? v.GetStream());
            bool ok;
            try { ok = viewer.ViewerHandshake(viewerPw); } catch (EndOfStreamException) { ok = false; }
            if (!ok) viewer = null;
            t.Join(10000);
            return mode;
        }

        [Fact]
        public void AcceptedSessionDeliversFrameAndFile()
        {
            string src = Path.Combine(Path.GetTempPath(), "st-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
            File.WriteAllText(src, "merhaba dünya");
            Peer hostPeer = null;
            // With the host list {"123456", null}, the viewer's "123456" matches entry 0, which is
            // the mode asserted below.
            int mode = Handshake(new[] { "123456", null }, "123456", (ch, m) =>
            {
                ch.Send(Peer.TAccept, null);
                hostPeer = new Peer(ch, null, null);
                hostPeer.Ch.Send(Peer.TFrame, new byte[] { 1, 2, 3 });
                hostPeer.SendFileAsync(src);
                new Thread(hostPeer.Loop) { IsBackground = true }.Start();
            }, out SecureChannel viewer);
            Assert.Equal(0, mode);
            // An accepted session is expected to open with message type 11 and no payload.
            Assert.Equal(11, viewer.Receive(out byte[] none));

            var got = new ManualResetEventSlim();
            byte[] frame = null;
            var peer = new Peer(viewer, null, null);
            // Only TFrame messages are recorded; other types reaching this handler are ignored.
            peer.Handler = (t, p) => { if (t == Peer.TFrame) { frame = p; got.Set(); } };
            new Thread(peer.Loop) { IsBackground = true }.Start();
            Assert.True(got.Wait(5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, frame);

            // A received file is expected in the solvaTor-Alinan folder under Documents, under its
            // original name.
            string dst = Path.Combine(Path.Combine(UserFolders.Documents(), "solvaTor-Alinan"), Path.GetFileName(src));
            // Polls for up to 50 × 100 ms = 5 s until the file exists and is non-empty. The extra
            // 200 ms wait covers a file that is still being written.
            for (int i = 0; i < 50 && !(File.Exists(dst) && new FileInfo(dst).Length > 0); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal("merhaba dünya", File.ReadAllText(dst));
            peer.Close();
            File.Delete(dst);
        }

        [Fact]
        public void RefusedAndWrongPassword()
        {
            Handshake(new[] { "123456", null }, "123456", (ch, m) => ch.Send(Peer.TDeny, null), out SecureChannel viewer);
            // A refusal is expected to arrive as message type 12.
            Assert.Equal(12, viewer.Receive(out byte[] none));

            int mode = Handshake(new[] { "123456", null }, "654321", (ch, m) => { }, out viewer);
            // No entry matched "654321", so the host reports -1 and the viewer gets no channel.
            Assert.Equal(-1, mode);
            Assert.Null(viewer);
        }

        // The fixed password is the list's second entry, null while unattended access is off.
        [Fact]
        public void UnattendedPasswordOnlyWhileEnabled()
        {
            // The current values are saved here so they can be restored at the end of the test.
            Settings.LoadUnattended();
            string oldPw = Settings.UnattendedPw;
            bool oldOn = Settings.UnattendedEnabled;
            Assert.True(Settings.SetUnattended("sabit123", true));
            // The in-memory values are cleared, so the following LoadUnattended must read back
            // what SetUnattended stored.
            Settings.UnattendedEnabled = false; Settings.UnattendedPw = null;
            Settings.LoadUnattended();
            string[] list = { "111111", Settings.UnattendedEnabled ? Settings.UnattendedPw : null };
            // "sabit123" matches the second entry, so the handshake reports mode 1.
            Assert.Equal(1, Handshake(list, "sabit123", (ch, m) => ch.Dispose(), out SecureChannel v));

            Assert.True(Settings.SetUnattended("sabit123", false));
            Settings.LoadUnattended();
            list = new[] { "111111", Settings.UnattendedEnabled ? Settings.UnattendedPw : null };
            // With unattended access off, the second entry is null and the same password gets -1.
            Assert.Equal(-1, Handshake(list, "sabit123", (ch, m) => { }, out v));
            // Turning unattended access off keeps the stored password.
            Assert.Equal("sabit123", Settings.UnattendedPw);
            if (oldPw != null) Settings.SetUnattended(oldPw, oldOn);
        }

        // Flips the last byte of the first long read, which is a frame's body.
        sealed class TamperStream : Stream
        {
            readonly Stream s; public volatile bool Armed;
            public TamperStream(Stream s) { this.s = s; }
            public override int Read(byte[] b, int o, int n)
            {
                int r = s.Read(b, o, n);
                // XOR with 1 flips the lowest bit of the last byte read. Reads of 16 bytes or
                // fewer pass through unchanged, and the flag clears itself, so only one read is
                // altered.
                if (Armed && r > 16) { b[o + r - 1] ^= 1; Armed = false; }
                return r;
            }
            public override void Write(byte[] b, int o, int n) { s.Write(b, o, n); }
            public override void Flush() { s.Flush(); }
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }

        [Fact]
        public void TamperedFrameFailsItsMac()
        {
            var (h, v) = Pair();
            var ts = new TamperStream(v.GetStream());
            var host = new SecureChannel(h.GetStream());
            var t = new Thread(() => { host.HostHandshake(new[] { "123456" }); host.Send(Peer.TFrame, new byte[40]); });
            t.Start();
            var viewer = new SecureChannel(ts);
            Assert.True(viewer.ViewerHandshake("123456"));
            // Joining ensures the handshake and the 40-byte frame are done on the host before the
            // stream is armed. The handshake bytes therefore pass through untouched.
            t.Join();
            ts.Armed = true;
            // The flipped bit must make Receive reject the frame with InvalidDataException whose
            // message is "MAC".
            var ex = Assert.Throws<InvalidDataException>(() => viewer.Receive(out byte[] p));
            Assert.Equal("MAC", ex.Message);
        }
    }
}
