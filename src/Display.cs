/*
 * Changes the primary display mode temporarily. It enumerates every mode the driver lists, keeps
 * those exactly matching the requested size, and applies the one with the highest colour depth
 * using a flag that is not saved. Restore passes a null mode to return to the stored settings.
 * Width and Height read the live primary-screen size through Native, so they reflect a change once
 * applied.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvaTor
{
    /// <summary>
    /// Birincil ekranın çözünürlüğünü geçici olarak değiştirir (EnumDisplaySettings +
    /// ChangeDisplaySettingsEx) ve geri alır.
    /// </summary>
    internal static class Display
    {
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        private const uint CDS_FULLSCREEN = 0x4;       // geçici değişiklik: kayda yazılmaz
        /// <summary>
        /// Tells the driver which fields of the chosen mode to apply.
        /// </summary>
        private const uint DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000;

        /// <summary>
        /// Field order and ByValTStr sizes must match the native wide-character structure, because
        /// dmSize is taken from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public uint dmFields;
            public int dmPositionX, dmPositionY;
            public uint dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);

        [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, uint flags, IntPtr param);

        // dm = null: kayıttaki (özgün) moda dön.
        [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string device, IntPtr dm, IntPtr hwnd, uint flags, IntPtr param);

        public static int Width { get { return Native.ScreenW; } }
        public static int Height { get { return Native.ScreenH; } }

        /// <summary>
        /// Switches the primary display to a listed mode of exactly w × h, the deepest colour of the
        /// first such mode winning. 0,0 puts the original mode back. Returns null on success, else a
        /// short text for the viewer.
        /// </summary>
        public static string Apply(int w, int h)
        {
            // Any non-positive dimension restores instead, e.g. Apply(0, 0) or Apply(-1, 768).
            if (w <= 0 || h <= 0) { Restore(); return null; }
            try
            {
                DEVMODE best = new DEVMODE(), dm = new DEVMODE();
                bool found = false;
                // dmSize must be set before the first enumeration call.
                dm.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE));
                // The mode index counts up from 0 until the call returns false at the end of the
                // list.
                for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                {
                    if (dm.dmPelsWidth != w || dm.dmPelsHeight != h) continue;
                    // best is a struct copy, so later enumeration into dm cannot change it. With
                    // 1920×1080 listed at 16 and 32 bits, the 32-bit mode wins; on equal depth the
                    // first listed stays.
                    if (!found || dm.dmBitsPerPel > best.dmBitsPerPel) best = dm;
                    found = true;
                }
                if (!found) return "Bu ekran " + w + " × " + h + " çözünürlüğünü desteklemiyor.";
                // Only depth and size are flagged, so the refresh rate and other fields in best
                // are not requested.
                best.dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT;
                int r = ChangeDisplaySettingsEx(null, ref best, IntPtr.Zero, CDS_FULLSCREEN, IntPtr.Zero);
                // Any non-zero result code is passed back to the viewer inside the message.
                return r == DISP_CHANGE_SUCCESSFUL ? null : "Çözünürlük değiştirilemedi (kod " + r + ").";
            }
            catch (Exception ex)
            {
                return "Çözünürlük değiştirilemedi: " + ex.Message;
            }
        }

        public static void Restore()
        {
            // Errors are swallowed; Apply also comes here for non-positive sizes.
            try { ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero); } catch { }
        }
    }
}
