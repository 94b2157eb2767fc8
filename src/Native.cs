/*
 * Gathers P/Invoke declarations for screen metrics, desktop capture, console, session tokens and
 * input; most are exposed unchanged. SendMouse is the one helper with logic: it scales pixel
 * coordinates to the absolute range and sends a single INPUT record with SendInput. ScreenW and
 * ScreenH query the primary screen's current size on every call.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvaTor
{
    /// <summary>
    /// Win32 çağrıları: ekran boyutu, yakalama yedekleri, fare/klavye girişi, konsol ve oturum token'ı.
    /// </summary>
    internal static class Native
    {
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        private const uint INPUT_MOUSE = 0;
        private const uint MOUSEEVENTF_MOVE = 0x0001;
        /// <summary>
        /// With this flag, dx and dy are normalised screen coordinates rather than relative motion.
        /// </summary>
        private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT
        {
            public int dx, dy;
            public uint mouseData, dwFlags, time;
            public IntPtr dwExtraInfo;
        }

        // INPUT yapısının fare kolu; birleşimdeki en büyük üye (MOUSEINPUT) boyutu belirler.
        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public uint type;
            public MOUSEINPUT mi;
        }

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// C runtime memcmp, declared cdecl; returns 0 when count bytes at both pointers are equal.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcmp(IntPtr a, IntPtr b, UIntPtr count);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint session, out IntPtr token);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDCEx(IntPtr hwnd, IntPtr hrgn, uint flags);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdcDest, int x, int y, int w, int h, IntPtr hdcSrc, int sx, int sy, uint rop);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, INPUT[] inputs, int size);

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint code, uint mapType);

        // Birincil ekranın piksel boyutu.
        public static int ScreenW { get { return GetSystemMetrics(SM_CXSCREEN); } }
        public static int ScreenH { get { return GetSystemMetrics(SM_CYSCREEN); } }

        /// <summary>
        /// One mouse event at an absolute position on the primary screen. Absolute input is given in
        /// 0..65535 across the screen, so x = 0 maps to 0 and x = width - 1 to 65535. False when the
        /// event could not be sent.
        /// </summary>
        public static bool SendMouse(int x, int y, uint flags, int data)
        {
            int w = ScreenW, h = ScreenH;
            // A size of 1 would make w - 1 zero and the division below fail, so the event is
            // refused instead.
            if (w <= 1 || h <= 1) return false;
            INPUT[] inp = new INPUT[1];
            inp[0].type = INPUT_MOUSE;
            // The multiplication is done in long to avoid int overflow. On a 1920-wide screen x =
            // 1919 gives 65535, and x = 960 gives 62,913,600 / 1919 = 32784.
            inp[0].mi.dx = (int)((long)x * 65535 / (w - 1));
            inp[0].mi.dy = (int)((long)y * 65535 / (h - 1));
            // Carries whatever the caller's flags need, such as a wheel delta.
            inp[0].mi.mouseData = (uint)data;
            // Move and absolute are always added, so every event first puts the pointer at x, y.
            inp[0].mi.dwFlags = flags | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE;
            // SendInput returns how many events it inserted; anything but 1 means this one was
            // blocked.
            return SendInput(1, inp, Marshal.SizeOf(typeof(INPUT))) == 1;
        }
    }
}
