using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaTor
{
    /// <summary>
    /// Çağıran iş parçacığını o anki giriş masaüstüne bağlar (OpenInputDesktop + SetThreadDesktop).
    /// Hizmet ajanı olarak çalışırken yakalama ve giriş, kullanıcıyı kilit ekranına ve UAC
    /// masaüstüne kadar izler.
    /// </summary>
    internal static class Desk
    {
        private const uint DESKTOP_ALL = 0x01FF;    // okuma, yazma, kanca, kayıt ve geçiş hakları
        private const int UOI_NAME = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetThreadDesktop(IntPtr desk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr desk);

        [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);

        // Her iş parçacığının bağlı olduğu masaüstü ve adı.
        [ThreadStatic] private static IntPtr current;
        [ThreadStatic] private static string currentName;

        /// <summary>
        /// True when the input desktop differs from the one this thread was bound to on its last
        /// call; the first call only binds. Never throws: any failure leaves the thread where it is
        /// and reports no change.
        /// </summary>
        public static bool Attach()
        {
            IntPtr d = IntPtr.Zero;
            try
            {
                d = OpenInputDesktop(0, false, DESKTOP_ALL);
                if (d == IntPtr.Zero) return false;
                StringBuilder sb = new StringBuilder(256);
                int needed;
                string name = GetUserObjectInformation(d, UOI_NAME, sb, sb.Capacity * 2, out needed) ? sb.ToString() : "";
                if (current != IntPtr.Zero && name == currentName)
                {
                    CloseDesktop(d);
                    return false;
                }
                if (!SetThreadDesktop(d))
                {
                    CloseDesktop(d);
                    return false;
                }
                bool changed = currentName != null;
                if (current != IntPtr.Zero) CloseDesktop(current);
                current = d;
                currentName = name;
                return changed;
            }
            catch
            {
                return false;
            }
        }
    }
}
