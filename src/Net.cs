using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SolvaTor
{
    internal static class Net
    {
        // Adres "ip" veya "ip:port" olabilir; port yoksa varsayilan kullanilir.
        public static TcpClient Connect(string addr, int defPort)
        {
            string host = addr.Trim();
            int port = defPort;
            // Only a single ':' counts as host:port; text with several colons is passed on whole
            // as the host.
            int c = host.LastIndexOf(':');
            if (c > 0 && host.IndexOf(':') == c)              // IPv6 degil (tek ':') -> ip:port
            {
                int p;
                // An unparsable port keeps defPort, yet the text after ':' is still dropped.
                if (int.TryParse(host.Substring(c + 1), out p)) port = p;
                host = host.Substring(0, c);
            }
            var cli = new TcpClient();
            cli.NoDelay = true;
            try
            {
                var ar = cli.BeginConnect(host, port, null, null);
                // At most 8 s; on timeout the socket is closed and an exception is thrown.
                if (!ar.AsyncWaitHandle.WaitOne(8000))
                {
                    cli.Close();
                    throw new Exception("Bağlantı zaman aşımına uğradı.");
                }
                cli.EndConnect(ar);
                KeepAlive(cli);
                return cli;
            }
            catch
            {
                cli.Close();
                throw;
            }
        }

        public static void KeepAlive(TcpClient c)
        {
            // Olu baglantiyi fark etmek icin TCP keep-alive: 30 sn bosta kalinca 10 sn arayla yoklanir.
            try
            {
                // Three 4-byte values in order: on/off, idle time in ms, probe interval in ms.
                byte[] k = new byte[12];
                BitConverter.GetBytes(1).CopyTo(k, 0);          // acik
                BitConverter.GetBytes(30000).CopyTo(k, 4);      // 30 sn bosalt
                BitConverter.GetBytes(10000).CopyTo(k, 8);      // 10 sn arayla sor
                // A failure here is ignored; the connection still works, only without keep-alive.
                c.Client.IOControl(IOControlCode.KeepAliveValues, k, null);
            }
            catch { }
        }

        // Baglanti kurulduktan sonrakiler
        public static void WriteLine(Stream s, string line)          // \n ile biten (ASCII protokol satirlari)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }
        public static string ReadLine(Stream s)                        // \n'e kadar oku (ust siniri olan guvenli okuma)
        {
            var sb = new StringBuilder();
            for (;;)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                if (b == '\n') break;
                if (b == '\r') continue;
                sb.Append((char)b);
                // A line over 128 characters throws, bounding how much a peer can make this
                // buffer.
                if (sb.Length > 128) throw new InvalidDataException();
            }
            return sb.ToString();
        }
    }
}
