/*
 * Finds the user's Documents and temp folders, even when the process runs as SYSTEM. In that case,
 * FolderViaToken asks the shell for the folder using the token of the user in this process's
 * session, then closes the token. Usable rejects paths that are not rooted or that lie under the
 * Windows directory. Each public method falls back step by step, ending with a fixed default.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace SolvaTor
{
    /// <summary>
    /// Kullanıcının gerçek Documents ve geçici klasörlerini bulur.
    /// Hizmet olarak SYSTEM altında çalışırken oturumdaki kullanıcının token'ı ile
    /// (WTSQueryUserToken + SHGetFolderPath) sorar; olmazsa kendi klasörlerine düşer.
    /// </summary>
    internal static class UserFolders
    {
        private const int CSIDL_PERSONAL = 0x05;
        private const int CSIDL_LOCAL_APPDATA = 0x1C;

        // Klasör yoksa oluşturulsun.
        private const int CSIDL_FLAG_CREATE = 0x8000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetFolderPath(IntPtr hwnd, int csidl, IntPtr token, uint flags, StringBuilder path);

        // SYSTEM olarak mı çalışıyoruz?
        private static bool IsSystem()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return id.IsSystem;
            }
            catch { return false; }
        }

        private static string FolderViaToken(int csidl)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                uint session = (uint)Process.GetCurrentProcess().SessionId;
                // If there is no user token for this session, the method returns null and the
                // caller moves on to its fallback.
                if (!Native.WTSQueryUserToken(session, out token) || token == IntPtr.Zero)
                    return null;

                // The 520-character buffer is larger than the path length SHGetFolderPath writes.
                var sb = new StringBuilder(520);
                // The create flag makes the shell create the folder if it is missing. Any nonzero
                // HRESULT leads to null.
                int hr = SHGetFolderPath(IntPtr.Zero, csidl | CSIDL_FLAG_CREATE, token, 0U, sb);
                if (hr != 0)
                    return null;
                string p = sb.ToString();
                return p.Length > 0 && Path.IsPathRooted(p) ? p : null;
            }
            catch { return null; }
            finally
            {
                if (token != IntPtr.Zero) Native.CloseHandle(token);
            }
        }

        // Yol köklü olmalı ve Windows klasörü altında olmamalı (SYSTEM profili oradadır).
        private static bool Usable(string p)
        {
            if (string.IsNullOrEmpty(p) || !Path.IsPathRooted(p))
                return false;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // If the Windows folder is unknown, any rooted path is accepted. Otherwise a prefix
            // match rejects, for example, C:\Windows\System32\config\systemprofile\Documents.
            return win.Length == 0 || p.IndexOf(win, StringComparison.OrdinalIgnoreCase) != 0;
        }

        public static string Documents()
        {
            string p = null;
            if (IsSystem())
                p = FolderViaToken(CSIDL_PERSONAL);
            if (!Usable(p))
                p = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // This last fallback is returned without another Usable check.
            if (!Usable(p))
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "solvaTor");
            return p;
        }

        // SYSTEM altında kullanıcının LocalAppData\Temp klasörü; olmazsa işlemin geçici klasörü.
        public static string TempDir()
        {
            string dir = null;
            if (IsSystem())
            {
                string local = FolderViaToken(CSIDL_LOCAL_APPDATA);
                if (Usable(local))
                {
                    dir = Path.Combine(local, "Temp");
                    // If the Temp folder cannot be created, dir is cleared so the process's own
                    // temp path is used.
                    try { Directory.CreateDirectory(dir); }
                    catch { dir = null; }
                }
            }
            if (string.IsNullOrEmpty(dir))
                dir = Path.GetTempPath();
            return dir;
        }
    }
}
