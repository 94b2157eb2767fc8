/*
 * Tests the relay's line protocol over loopback, with the relay started on a free port in a
 * background thread and given 300 ms to bind. A host registers with HOST and an ID, and a viewer
 * asks for that ID with VIEW. The viewer is expected to get OK and the host GO, after which lines
 * pass between them; an unknown ID gets NO. The second test checks that hosts which registered and
 * then disconnected do not keep a later host from registering.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SolvaTor.Tests
{
    public class RelayTests
    {
        [Fact]
        public void PairsViewerWithWaitingHost()
        {
            int port = SessionTests.FreePort();
            new Thread(() => Relay.Run(port)) { IsBackground = true }.Start();
            Thread.Sleep(300);

            var host = Net.Connect("127.0.0.1:" + port, 7771);
            Net.WriteLine(host.GetStream(), "HOST 272754307");
            TcpClient viewer = null;
            string answer = null;
            // The viewer retries up to 20 times, 100 ms apart, on a new connection each time,
            // because the relay may not have processed the host's HOST line yet.
            for (int i = 0; i < 20 && answer != "OK"; i++)
            {
                Thread.Sleep(100);
                viewer = Net.Connect("127.0.0.1", port);
                Net.WriteLine(viewer.GetStream(), "VIEW 272754307");
                answer = Net.ReadLine(viewer.GetStream());
            }
            Assert.Equal("OK", answer);
            // GO reaches the host only after a viewer has been paired with it.
            Assert.Equal("GO", Net.ReadLine(host.GetStream()));
            // A line the viewer writes arriving unchanged at the host shows the relay forwards
            // bytes once the two are paired.
            Net.WriteLine(viewer.GetStream(), "merhaba");
            Assert.Equal("merhaba", Net.ReadLine(host.GetStream()));

            var stranger = Net.Connect("127.0.0.1", port);
            Net.WriteLine(stranger.GetStream(), "VIEW 999999999");
            Assert.Equal("NO", Net.ReadLine(stranger.GetStream()));
        }

        // Hosts that register under 5001 different IDs and leave must not keep a new host out.
        [Fact]
        public void HostsThatLeftDoNotFillTheDirectory()
        {
            int port = SessionTests.FreePort();
            new Thread(() => Relay.Run(port)) { IsBackground = true }.Start();
            Thread.Sleep(300);

            // Each connection is closed by the using block right after its HOST line, so all 5001
            // registrations belong to hosts that have already left.
            for (int i = 0; i < 5001; i++)
                using (var gone = Net.Connect("127.0.0.1", port))
                    Net.WriteLine(gone.GetStream(), "HOST eski" + i);
            // This gives the relay a second to notice the 5001 closed connections before the new
            // host registers.
            Thread.Sleep(1000);

            var host = Net.Connect("127.0.0.1", port);
            Net.WriteLine(host.GetStream(), "HOST yeni");
            Thread.Sleep(300);
            var viewer = Net.Connect("127.0.0.1", port);
            Net.WriteLine(viewer.GetStream(), "VIEW yeni");
            Assert.Equal("OK", Net.ReadLine(viewer.GetStream()));
            Assert.Equal("GO", Net.ReadLine(host.GetStream()));
        }
    }
}
