using System;
using System.IO;

namespace SolvaTor
{
    /// <summary>
    /// Machine-wide settings, kept beside the licence data so that the service's agent (SYSTEM)
    /// reads what the user's window wrote: this computer's ID and unattended access.
    /// </summary>
    internal static class Settings
    {
        static readonly string Dir = License.Dir;
        static readonly string IdPath = Path.Combine(Dir, "id.txt");
        static readonly string UnattPath = Path.Combine(Dir, "unattended.dat");

        public static volatile bool UnattendedEnabled;
        /// <summary>
        /// The fixed password, or null when none is stored.
        /// </summary>
        public static volatile string UnattendedPw;

        /// <summary>
        /// The 9-digit ID (for example 272754307), made at random on first use and kept.
        /// </summary>
        public static string LoadId()
        {
            string id = License.TryRead(IdPath) ?? "";
            if (id.Length == 9 && ulong.TryParse(id, System.Globalization.NumberStyles.None, null, out ulong digits)) return id;
            string n = MainForm.RandomDigits(9);
            SaveId(n);
            return n;
        }

        public static void SaveId(string id)
        {
            License.WriteAll(IdPath, id);
        }

        // Record: "1" or "0", a newline, then the password; the whole record protected.
        public static void LoadUnattended()
        {
            string raw = License.TryRead(UnattPath);
            string d = raw == null ? null : License.Dec(raw);
            int nl = d == null ? -1 : d.IndexOf('\n');
            UnattendedPw = nl >= 0 && nl + 1 < d.Length ? d.Substring(nl + 1) : null;
            UnattendedEnabled = nl == 1 && d[0] == '1' && UnattendedPw != null;
        }

        /// <summary>
        /// False when the record can't be protected or its folder can't be written; the values in
        /// memory then stay as they were.
        /// </summary>
        public static bool SetUnattended(string pw, bool enabled)
        {
            string et = License.Enc((enabled ? "1" : "0") + "\n" + pw);
            if (et == null) return false;
            try { Directory.CreateDirectory(Dir); File.WriteAllText(UnattPath, et); }
            catch { return false; }
            UnattendedPw = pw;
            UnattendedEnabled = enabled;
            return true;
        }
    }
}
