// Stand-in for the licence server (the maker's, which can't be reached from here); it refuses every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SolvaTor.Stubs
{
    /// <summary>
    /// Stand-in for the licence server that License.ApiPost talks to, for runs and tests on this
    /// machine (point SOLVATOR_LICENSE_API at it). It always refuses: an HTTP error status with the
    /// JSON body ApiPost reads (ok false, a code and a Turkish message), worded after what the
    /// request asked (activation, or mode=check for a saved licence).
    /// </summary>
    public static class LicenseServer
    {
        public static HttpListener Start(int port)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch { return; }
                    try { Answer(c); } catch { }
                }
            }) { IsBackground = true }.Start();
            return l;
        }

        static Dictionary<string, string> Form(string body)
        {
            var f = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) f[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return f;
        }

        static void Answer(HttpListenerContext c)
        {
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var f = Form(body);
            string user, mode, code, message;
            f.TryGetValue("username", out user);
            f.TryGetValue("mode", out mode);
            int status = 403;
            if (c.Request.HttpMethod != "POST" || string.IsNullOrEmpty(c.Request.Headers["X-API-Key"]))
            { status = 401; code = "key"; message = "Geçersiz istek."; }
            else if (string.IsNullOrEmpty(user)) { status = 400; code = "input"; message = "Kullanıcı adı eksik."; }
            else if (mode == "check") { code = "auth"; message = "Bu makine için lisans kaydı yok: " + user; }
            else { code = "auth"; message = "Kullanıcı adı veya şifre hatalı: " + user; }
            string json = "{\"ok\":false,\"code\":\"" + code + "\",\"message\":\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            byte[] b = Encoding.UTF8.GetBytes(json);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8099;
            Start(port);
            Console.WriteLine("licence server stand-in: http://127.0.0.1:" + port + "/api.php (refuses every request)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
