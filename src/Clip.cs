/*
 * Reads and writes Unicode text on the Windows clipboard through Win32 calls, and also exposes the
 * clipboard change counter and a check for a file list. Open retries OpenClipboard for a short
 * time. Once the clipboard is open, both GetText and SetText close it in a finally block. Errors
 * come back as null or false rather than as exceptions. Fail logs them with the Win32 error code
 * no more than once every 30 seconds, so a clipboard that another window holds cannot flood the
 * log.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvaTor
{
    /// <summary>
    /// Win32 pano erişimi (OpenClipboard + GlobalAlloc CF_UNICODETEXT).
    /// Pano başka bir pencerede açıksa kısa aralarla yeniden denenir;
    /// hatalar en fazla 30 saniyede bir günlüğe yazılır.
    /// </summary>
    internal static class Clip
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint CF_HDROP = 15;           // Explorer'dan kopyalanan dosya listesi
        /// <summary>
        /// SetClipboardData needs a handle from GlobalAlloc with the moveable flag.
        /// </summary>
        private const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr owner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint format);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint format, IntPtr hMem);

        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr h);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr h);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr h);

        /// <summary>
        /// This is static, so the 30-second window is shared by all callers.
        /// </summary>
        private static DateTime lastLog = DateTime.MinValue;     // hatalar 30 sn'de en fazla bir kez gunluklenir
        private static void Fail(string what)
        {
            // The error code is read first, before any other call can overwrite it. This matters
            // even when the log entry is then skipped.
            int code = Marshal.GetLastWin32Error();
            if ((DateTime.UtcNow - lastLog).TotalSeconds < 30) return;
            lastLog = DateTime.UtcNow;
            // A failure in logging is swallowed, so reporting a clipboard error never throws.
            try { AgentService.Log("Pano hatası: " + what + " (Win32 " + code + ")"); } catch { }
        }

        // Pano başka bir pencerede açıksa 20 ms arayla 15 kez dener.
        private static bool Open(IntPtr owner)
        {
            // In the worst case this waits about 300 ms (15 × 20 ms) before it gives up.
            for (int i = 0; i < 15; i++)
            {
                if (OpenClipboard(owner))
                    return true;
                System.Threading.Thread.Sleep(20);
            }
            return false;
        }

        // Pano değişim sayacı; pano her değiştiğinde artar.
        public static uint Seq()
        {
            // Returns 0 if the call throws, so callers that compare counters get a value instead
            // of an exception.
            try { return GetClipboardSequenceNumber(); }
            catch { return 0; }
        }

        // Panoda dosya listesi var mı? Sorgu başarısız olursa var sayılır.
        public static bool HasFiles()
        {
            try { return IsClipboardFormatAvailable(CF_HDROP); }
            catch { return true; }
        }

        // null = okunamadı; "" = panoda metin yok.
        public static string GetText(IntPtr owner)
        {
            try
            {
                // Checking before opening means that when there is no text, the clipboard is never
                // opened or closed.
                if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                    return "";                       // panoda metin yok
                if (!Open(owner))
                {
                    Fail("OpenClipboard (okuma)");
                    return null;
                }
                try
                {
                    IntPtr h = GetClipboardData(CF_UNICODETEXT);
                    // A missing data handle counts as "no text", not as a failure.
                    if (h == IntPtr.Zero) return "";
                    IntPtr p = GlobalLock(h);
                    if (p == IntPtr.Zero)
                    {
                        Fail("GlobalLock");
                        return null;
                    }
                    try
                    {
                        // Reads UTF-16 characters up to the terminating zero character.
                        return Marshal.PtrToStringUni(p) ?? "";
                    }
                    finally
                    {
                        GlobalUnlock(h);
                    }
                }
                finally
                {
                    CloseClipboard();
                }
            }
            catch { return null; }
        }

        public static bool SetText(IntPtr owner, string text)
        {
            try
            {
                // Null becomes an empty string, so the clipboard then holds just a zero
                // terminator.
                if (text == null) text = "";
                if (!Open(owner))
                {
                    Fail("OpenClipboard (yazma)");
                    return false;
                }
                try
                {
                    // Clears the clipboard and gives ownership to the window passed to
                    // OpenClipboard. If this fails, no memory has been allocated yet, so there is
                    // nothing to free.
                    if (!EmptyClipboard())
                    {
                        Fail("EmptyClipboard");
                        return false;
                    }
                    // The size is two bytes per UTF-16 character plus a two-byte terminator. For
                    // example, "abc" needs (3+1)*2 = 8 bytes.
                    IntPtr mem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((uint)((text.Length + 1) * 2)));
                    if (mem == IntPtr.Zero)
                    {
                        Fail("GlobalAlloc");
                        return false;
                    }
                    IntPtr p = GlobalLock(mem);
                    if (p == IntPtr.Zero)
                    {
                        Fail("GlobalLock");
                        GlobalFree(mem);
                        return false;
                    }
                    try
                    {
                        if (text.Length > 0)
                            Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
                        // The terminator goes at byte offset Length*2, which is offset 6 for
                        // "abc".
                        Marshal.WriteInt16(p, text.Length * 2, 0);
                    }
                    finally
                    {
                        GlobalUnlock(mem);
                    }
                    // When this succeeds the system owns mem, so it is not freed on the success
                    // path.
                    if (SetClipboardData(CF_UNICODETEXT, mem) == IntPtr.Zero)
                    {
                        Fail("SetClipboardData");
                        GlobalFree(mem);                  // sistem sahiplenmedi; bellegi biz birakiriz
                        return false;
                    }
                    return true;
                }
                finally
                {
                    CloseClipboard();
                }
            }
            catch { return false; }
        }
    }
}
