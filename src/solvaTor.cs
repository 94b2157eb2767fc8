/*
 * Holds the license and trial state for a Windows tray/service app, plus the colour table for its
 * tray menu. The static License class loads its state lazily, once per process, under a single
 * lock. Trial data is kept as the same DPAPI-encrypted "startTicks|seenTicks" text in two files
 * and two registry hives, and each copy is read, merged and written back. A saved license is four
 * encrypted lines in two files, written by Activate and refreshed or cleared by Verify. AllowRelay
 * combines license validity, trial age and a repeating open/closed cycle into one yes/no answer
 * with a status text.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing;
using System.ServiceProcess;
using System.Security.Cryptography;

namespace SolvaTor
{
    // Tray menu colour table in the brand palette.
    sealed class BrandColors : ProfessionalColorTable
    {
        /// <summary>
        /// With UseSystemColors false, the table uses the overridden colours below instead of the
        /// user's system colours.
        /// </summary>
        public BrandColors() { UseSystemColors = false; }
        /// <summary>
        /// Begin, middle and end all return the same colour, so these gradients render as one solid
        /// dark fill.
        /// </summary>
        public override Color ToolStripGradientBegin { get { return Brand.Dark; } }
        public override Color ToolStripGradientMiddle { get { return Brand.Dark; } }
        public override Color ToolStripGradientEnd { get { return Brand.Dark; } }
        public override Color ToolStripBorder { get { return Brand.Dark; } }
        public override Color ToolStripDropDownBackground { get { return Brand.Dark; } }
        public override Color ImageMarginGradientBegin { get { return Brand.Dark; } }
        public override Color ImageMarginGradientMiddle { get { return Brand.Dark; } }
        public override Color ImageMarginGradientEnd { get { return Brand.Dark; } }
        /// <summary>
        /// Hovered and selected items use Teal; the menu frame and pressed buttons use the darker
        /// TealDark, so a press looks different from a hover.
        /// </summary>
        public override Color MenuBorder { get { return Brand.TealDark; } }
        public override Color MenuItemBorder { get { return Brand.Teal; } }
        public override Color MenuItemSelected { get { return Brand.Teal; } }
        public override Color MenuItemSelectedGradientBegin { get { return Brand.Teal; } }
        public override Color MenuItemSelectedGradientEnd { get { return Brand.Teal; } }
        public override Color ButtonSelectedHighlight { get { return Brand.Teal; } }
        public override Color ButtonSelectedGradientBegin { get { return Brand.Teal; } }
        public override Color ButtonSelectedGradientMiddle { get { return Brand.Teal; } }
        public override Color ButtonSelectedGradientEnd { get { return Brand.Teal; } }
        public override Color ButtonSelectedBorder { get { return Brand.Teal; } }
        public override Color ButtonPressedHighlight { get { return Brand.TealDark; } }
        public override Color ButtonPressedGradientBegin { get { return Brand.TealDark; } }
        public override Color ButtonPressedGradientMiddle { get { return Brand.TealDark; } }
        public override Color ButtonPressedGradientEnd { get { return Brand.TealDark; } }
        public override Color ButtonPressedBorder { get { return Brand.TealDark; } }
        /// <summary>
        /// The light half of a separator matches the background, so only the gray line shows.
        /// </summary>
        public override Color SeparatorDark { get { return Brand.Gray; } }
        public override Color SeparatorLight { get { return Brand.Dark; } }
    }

    // ------------------------------------------------------------------ //
    // License manager: credential gate (username/password via API),
    // local DPAPI store, trial (calendar-day + tamper detection)
    // ------------------------------------------------------------------ //
    sealed class LicData
    {
        /// <summary>
        /// An empty User makes IsValid false whatever the other fields hold, so this field alone
        /// decides whether a license exists at all.
        /// </summary>
        public string User = "";       // username (registered user)
        public string FullName = "";   // display name (optional)
        /// <summary>
        /// Read with the strict format yyyy-MM-dd in IsValid; any other form makes the license
        /// invalid, not lifetime.
        /// </summary>
        public string Expires = "";    // empty = lifetime
        public string Activated = "";  // ISO date of activation
        public bool IsValid
        {
            get
            {
                // The checks run in order: no user means invalid, no expiry means lifetime, an
                // unparsable expiry means invalid, and only then is the date compared.
                if (User.Length == 0) return false;
                if (Expires.Length == 0) return true; // lifetime
                DateTime e;
                // Exact parsing with the invariant culture: a month or day without a leading zero,
                // or any extra text, fails and the license counts as invalid.
                if (!DateTime.TryParseExact(Expires, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out e)) return false;
                // The comparison is by date with <=, so the license is still valid for the whole
                // expiry day in UTC.
                return DateTime.UtcNow.Date <= e.Date;
            }
        }
    }

    /// <summary>
    /// All members are static; the trial fields, cur, loaded and tamper are shared by every caller
    /// and changed only while holding sync.
    /// </summary>
    static class License
    {
        // Central license server; the SOLVATOR_LICENSE_API environment setting points elsewhere.
        public static string ApiUrl { get { return Environment.GetEnvironmentVariable("SOLVATOR_LICENSE_API") ?? "https://license.example/api.php"; } }
        public const string ApiKey = "YOUR_API_KEY";
        public const int TrialDays = 30;
        public const int ReverifyMinutes = 30; // periodic re-check of a saved license
        const string RegPath = @"Software\solvaTor";

        /// <summary>
        /// The primary store under the all-users data folder; the Alt paths below in the per-user
        /// folder hold copies of the same data.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "solvaTor");
        static readonly string LicPath = Path.Combine(Dir, "license.dat");
        static readonly string TrialPath = Path.Combine(Dir, "trial.dat");
        /// <summary>
        /// The limit window has only this one file, backed by a value in the current user's
        /// registry hive.
        /// </summary>
        static readonly string LimitPath = Path.Combine(Dir, "limit.dat"); // restricted relay window start
        // Non-admin locations (used when ProgramData is not writable,
        // e.g. the tray runs as the user and can't elevate).
        static readonly string AltDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "solvaTor");
        static readonly string AltLicPath = Path.Combine(AltDir, "license.dat");
        static readonly string AltTrialPath = Path.Combine(AltDir, "trial.dat");
        /// <summary>
        /// Protect and Unprotect must use the same entropy, so changing this string makes every
        /// stored file and registry value undecryptable; Dec then returns null and the data is
        /// treated as absent.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("solvaTor.license.v1");
        static readonly object sync = new object();
        /// <summary>
        /// MinValue on either field means no value has been found yet; LoadTrial replaces both
        /// before they are used.
        /// </summary>
        static DateTime trialStart = DateTime.MinValue;
        static DateTime lastSeen = DateTime.MinValue;
        /// <summary>
        /// Together these give a 10-minute cycle: 5 minutes open, then 5 minutes closed.
        /// </summary>
        public const int AllowMinutes = 5;   // relay opens for this long
        public const int BlockMinutes = 5;   // then closes for this long, then re-arms

        static LicData cur;
        /// <summary>
        /// loaded makes Ensure run only once; tamper, once set by LoadTrial, stays set for the life
        /// of the process.
        /// </summary>
        static bool loaded, tamper;

        /// <summary>
        /// Reading Current triggers the one-time load of trial and license state.
        /// </summary>
        public static LicData Current { get { Ensure(); return cur; } }
        public static bool IsRegistered { get { var d = Current; return d != null && d.IsValid; } }

        // ---- DPAPI (machine scope; works from a LocalSystem service) ---- //
        internal static string Enc(string s)
        {
            try
            {
                // LocalMachine scope lets any account on this machine decrypt the data, so a
                // LocalSystem service and a user-mode tray can share the same files; on any error
                // this returns null and callers write nothing.
                byte[] p = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(p);
            }
            catch { return null; }
        }
        internal static string Dec(string s)
        {
            try
            {
                // Invalid Base64, or data protected with another key or entropy, lands in the
                // catch and gives null.
                byte[] p = Convert.FromBase64String(s);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(p, Entropy, DataProtectionScope.LocalMachine));
            }
            catch { return null; }
        }

        // Writes the .dat, creating the folder as needed.
        internal static void WriteAll(string path, string text)
        {
            // Errors are swallowed, so a failed write to one location does not stop callers from
            // trying the next one.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, Encoding.UTF8); } catch { }
        }
        internal static string TryRead(string path)
        {
            // A missing or unreadable file gives null, not an empty string, which lets callers
            // chain locations with ??.
            try { if (File.Exists(path)) return File.ReadAllText(path).Trim(); } catch { }
            return null;
        }

        /// <summary>
        /// Double-checked load: the first test skips the lock once loading is done, and the second,
        /// inside the lock, stops two threads from loading at once.
        /// </summary>
        static void Ensure()
        {
            if (loaded) return;
            lock (sync)
            {
                if (loaded) return;
                // The trial is loaded before the license; the two loads do not depend on each
                // other.
                LoadTrial();
                LoadLic();
                loaded = true;
            }
        }

        /// <summary>
        /// Each source adds whatever parts of it are valid: from "A|B" with a good A and a
        /// non-numeric B, only a start time is added. An empty, undecryptable or malformed source
        /// adds nothing.
        /// </summary>
        static void ParseTrial(string raw, List<DateTime> starts, List<DateTime> seen)
        {
            if (string.IsNullOrEmpty(raw)) return;
            string d = Dec(raw);
            if (d == null) return;
            string[] t = d.Split('|');
            long a = 0, b = 0;
            // The tick range check keeps a bad value from reaching the DateTime constructor, which
            // would throw on ticks outside its range.
            if (t.Length >= 1 && long.TryParse(t[0], out a) && a > 0 && a < DateTime.MaxValue.Ticks) starts.Add(new DateTime(a, DateTimeKind.Utc));
            if (t.Length >= 2 && long.TryParse(t[1], out b) && b > 0 && b < DateTime.MaxValue.Ticks) seen.Add(new DateTime(b, DateTimeKind.Utc));
        }

        // The trial is also kept in the registry of both hives, so it survives
        // re-install, upgrade and deleted files.
        static string RegRead(string name)
        {
            // Returns null when the key or the value is missing, or when the value is not a
            // string.
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                    if (k != null) return k.GetValue(name) as string;
            }
            catch { }
            return null;
        }
        static string RegReadHklm(string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\solvaTor"))
                    if (k != null) return k.GetValue(name) as string;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Creates the key if needed. Writing to the local machine hive normally needs
        /// administrator rights; a failed write is ignored.
        /// </summary>
        static void RegWriteHkcu(string name, string val)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null) k.SetValue(name, val, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }
        static void RegWriteHklm(string name, string val)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\solvaTor"))
                    if (k != null) k.SetValue(name, val, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// Merges the four stored copies, checks for a clock set back, and writes the merged result
        /// back to all four.
        /// </summary>
        static void LoadTrial()
        {
            var starts = new List<DateTime>();
            var seen = new List<DateTime>();
            ParseTrial(TryRead(TrialPath), starts, seen);
            ParseTrial(TryRead(AltTrialPath), starts, seen);
            ParseTrial(RegRead("Trial"), starts, seen);
            ParseTrial(RegReadHklm("Trial"), starts, seen);
            // Taking the earliest start means deleting some copies cannot restart the trial while
            // any one copy remains.
            foreach (var s in starts) if (trialStart == DateTime.MinValue || s < trialStart) trialStart = s; // earliest wins
            foreach (var s in seen) if (s > lastSeen) lastSeen = s;             // latest wins
            DateTime now = DateTime.UtcNow;
            if (trialStart == DateTime.MinValue) trialStart = now;
            // Example: if the latest recorded time is day 20 and the clock now says day 17, then
            // day 17 plus 2 is before day 20 and tamper is set. A clock set back by 2 days or less
            // is tolerated.
            if (lastSeen != DateTime.MinValue && now.AddDays(2) < lastSeen) tamper = true; // clock set back
            // Moving the start TrialDays + 1 (31) days into the past makes every later trial check
            // read as expired.
            if (tamper) trialStart = now.AddDays(-(TrialDays + 1));              // expire immediately
            // lastSeen only ever moves forward, so a clock set back never lowers the stored
            // high-water mark.
            if (now > lastSeen) lastSeen = now;
            // Writing back restores any copy that was deleted and brings all four into agreement.
            WriteTrial(trialStart, lastSeen);
        }
        static void WriteTrial(DateTime start, DateTime seen)
        {
            // One ciphertext is written to every location; if encryption fails, none of them is
            // touched.
            string et = Enc(start.Ticks + "|" + seen.Ticks);
            if (et == null) return;
            WriteAll(TrialPath, et);
            WriteAll(AltTrialPath, et);
            RegWriteHkcu("Trial", et);
            RegWriteHklm("Trial", et);
        }

        // Keeps the trial clock advancing.
        public static void Touch()
        {
            // Touch re-applies the tamper expiry and advances lastSeen, but it does not compare
            // the clock with lastSeen; a clock set back is detected only when LoadTrial runs.
            Ensure(); lock (sync)
            {
                if (tamper) trialStart = DateTime.UtcNow.AddDays(-(TrialDays + 1));
                if (DateTime.UtcNow > lastSeen) lastSeen = DateTime.UtcNow;
                WriteTrial(trialStart, lastSeen);
            }
        }
        public static bool TrialExpired
        {
            // Ensure takes sync again inside this lock; this works because C# locks can be
            // re-entered by the same thread.
            get { lock (sync) { Ensure(); return tamper || DateTime.UtcNow >= trialStart.AddDays(TrialDays); } }
        }
        public static int TrialDaysLeft
        {
            get
            {
                // Partial days round up: 29.2 days left shows 30 and 0.1 shows 1. Once past the
                // end, the negative result is clamped to 0.
                lock (sync) { Ensure(); if (tamper) return 0; int left = (int)Math.Ceiling((trialStart.AddDays(TrialDays) - DateTime.UtcNow).TotalDays); return left < 0 ? 0 : left; }
            }
        }

        static void LoadLic()
        {
            // Primary store first, then the non-admin fallback.
            string raw = TryRead(LicPath) ?? TryRead(AltLicPath);
            if (raw == null) { cur = null; return; }

            string d = Dec(raw);
            if (d == null) { cur = null; return; }
            string[] p = d.Split('\n');
            // Fewer than four lines means no license; any lines after the fourth are ignored.
            if (p.Length < 4) { cur = null; return; }
            cur = new LicData { User = p[0].Trim(), FullName = p[1].Trim(), Expires = p[2].Trim(), Activated = p[3].Trim() };
        }

        /// <summary>
        /// Turning CR and LF into spaces keeps a field from adding a line, which would shift the
        /// fields LoadLic splits on newlines; null becomes an empty string.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        // Writes the saved license to both store locations.
        static void WriteLic(LicData d)
        {
            // The field order User, FullName, Expires, Activated must match the indexes LoadLic
            // reads.
            string et = Enc(Clean(d.User) + "\n" + Clean(d.FullName) + "\n" + Clean(d.Expires) + "\n" + Clean(d.Activated));
            if (et == null) return;
            WriteAll(LicPath, et);
            WriteAll(AltLicPath, et);
        }
        // Removes the saved license from both store locations (local-only).
        static void ClearLocal()
        {
            cur = null;
            try { if (File.Exists(LicPath)) File.Delete(LicPath); } catch { }
            try { if (File.Exists(AltLicPath)) File.Delete(AltLicPath); } catch { }
        }

        /// <summary>
        /// Only the license is removed, so afterwards AllowRelay falls back to the remaining trial
        /// or to the open/closed cycle.
        /// </summary>
        public static void Clear() { lock (sync) { ClearLocal(); } }   // Remove registration -> trial / restricted mode

        // Start of the restricted relay window.
        static DateTime ReadLimitStart()
        {
            // The file takes priority; the registry value is read only when the file is missing or
            // unreadable.
            string r = TryRead(LimitPath) ?? RegRead("Limit");
            if (r == null) return DateTime.MinValue;
            string d = Dec(r); long t;
            if (d != null && long.TryParse(d, out t) && t > 0 && t < DateTime.MaxValue.Ticks)
                return new DateTime(t, DateTimeKind.Utc);
            return DateTime.MinValue;
        }
        static void WriteLimitStart(DateTime d)
        {
            // Ticks are written with the invariant culture so long.TryParse in ReadLimitStart can
            // read them back.
            string et = Enc(d.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (et == null) return;
            WriteAll(LimitPath, et);
            RegWriteHkcu("Limit", et);   // survives re-install
        }

        // Should the relay be allowed right now?
        // Registered -> yes. Trial (30 days) not ended -> yes. After the trial:
        // 5 min open / 5 min closed, cycling from the moment the restricted window started.
        // On tamper -> closed (cannot bypass by manipulating the clock).
        public static bool AllowRelay(out string reason)
        {
            lock (sync)
            {
                Ensure();
                // The license is checked first, so a valid license allows the relay even when
                // tamper is set.
                bool reg = cur != null && cur.IsValid;
                bool ended = tamper || DateTime.UtcNow >= trialStart.AddDays(TrialDays);
                int left = 0;
                if (!tamper) { var rem = trialStart.AddDays(TrialDays) - DateTime.UtcNow; left = (int)Math.Ceiling(rem.TotalDays); }
                if (left < 0) left = 0;
                if (reg) { reason = "Lisanslı"; return true; }
                if (!ended) { reason = "Deneme sürümü: " + left + " gün kaldı"; return true; }
                if (tamper) { reason = "Deneme doğrulanamadı: relay için lisans gerekli."; return false; }

                var now = DateTime.UtcNow;
                var start = ReadLimitStart();
                // The window starts at the first restricted check. A stored start more than one
                // minute in the future, as after a clock set back, is reset to now, which begins a
                // new open phase.
                if (start == DateTime.MinValue || now < start.AddMinutes(-1.0)) { start = now; WriteLimitStart(start); }
                double cycle = AllowMinutes + BlockMinutes;
                double elapsed = (now - start).TotalMinutes;  // minutes since restricted window opened
                // A start up to one minute ahead gives a negative elapsed time; clamping it to 0
                // puts it at the start of the open phase.
                if (elapsed < 0) elapsed = 0;
                // Example: elapsed 23.5 minutes gives pos 3.5, which is under 5, so the relay is
                // open and the message shows ceil(1.5) = 2 minutes. Elapsed 27 gives pos 7, so it
                // is closed and the wait shown is ceil(3) = 3 minutes.
                double pos = elapsed % cycle;
                if (pos < AllowMinutes)
                {
                    // The minimum of 1 keeps the message from ever showing 0 minutes while the
                    // relay is still open.
                    int rem = (int)Math.Ceiling(AllowMinutes - pos); if (rem < 1) rem = 1;
                    reason = "Deneme bitti: " + rem + " dk relay kullanımı";
                    return true;
                }
                int wait = (int)Math.Ceiling(cycle - pos); if (wait < 1) wait = 1;
                reason = "Deneme bitti: " + wait + " dk bekleme (relay)";
                return false;
            }
        }

        // ============================================================================== //
        // Loopback, RFC1918, link-local and ULA addresses count as private.
        static bool IsPrivate(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return true; // 127.0.0.0/8, ::1
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                if (b[0] == 10) return true; // 10.0.0.0/8
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
                if (b[0] == 192 && b[1] == 168) return true; // 192.168.0.0/16
                if (b[0] == 169 && b[1] == 254) return true; // 169.254.0.0/16 — link local
                return false;
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.Equals(IPAddress.IPv6Loopback)) return true; // fe80::/10, fec0::/10, ::1
                byte[] b = ip.GetAddressBytes();
                if (b.Length == 16)
                {
                    // Masking off the lowest bit matches both 0xFC and 0xFD as the first byte.
                    if ((b[0] & 0xFE) == 0xFC) return true; // fc00::/7 — ULA (fd00::/8 included)
                    // ::ffff:a.b.c.d — map back to IPv4
                    bool v4mapped = true;
                    // Ten zero bytes followed by 0xFF 0xFF is the IPv4-mapped form; the last four
                    // bytes are checked again as a plain IPv4 address.
                    for (int i = 0; i < 10; i++) if (b[i] != 0) { v4mapped = false; break; }
                    if (v4mapped && b[10] == 0xFF && b[11] == 0xFF)
                        return IsPrivate(new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }));
                }
                return false;
            }
            return false;
        }

        // True if host is empty, localhost, or resolves to a private/loopback address
        // (loopback/RFC1918/link-local/ULA), not a public destination.
        public static bool IsLocalTarget(string host)
        {
            try
            {
                // Null, blank and "localhost" count as local without any lookup. Any exception,
                // such as a failed DNS lookup, lands in the catch and counts as not local.
                if (host == null) return true;
                host = host.Trim();
                if (host.Length == 0) return true;
                if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
                // [::1]:port bracket IPv6
                if (host.Length > 2 && host[0] == '[')
                {
                    // "[::1]:8080" becomes "::1"; the port after the bracket is dropped along with
                    // it.
                    int e = host.IndexOf(']');
                    if (e > 1) host = host.Substring(1, e - 1);
                }
                // A single colon followed by a number is a port (not IPv6); IPv6 input stays untouched
                int firstColon = host.IndexOf(':'), lastColon = host.LastIndexOf(':');
                int portNum;
                if (firstColon > 0 && firstColon == lastColon && int.TryParse(host.Substring(lastColon + 1), out portNum))
                    host = host.Substring(0, lastColon); // strip the :port (e.g. 10.0.0.5:3389)
                IPAddress ip;
                if (IPAddress.TryParse(host, out ip)) return IsPrivate(ip);
                // Hostname -> resolve and accept if any address is private
                IPAddress[] addrs = Dns.GetHostAddresses(host);
                foreach (var a in addrs) if (IsPrivate(a)) return true;
                return false;
            }
            catch { return false; }
        }
        // ============================================================================== //

        // Human-readable license status for the tray menu / tooltip.
        public static string StatusText()
        {
            // Checks run in this order: valid license, expired license, running trial, then the
            // restricted cycle.
            Ensure();
            if (IsRegistered)
            {
                var d = cur; string exp = d.Expires.Length == 0 ? "süresiz" : d.Expires;
                return "Lisanslı: " + d.User + "  •  " + exp;
            }
            if (cur != null && !cur.IsValid) return "Lisans süresi doldu: " + cur.User;
            if (!TrialExpired) return "Deneme sürümü: " + TrialDaysLeft + " gün kaldı";
            string reason;
            // AllowRelay may store a new window start, so just showing the status after the trial
            // can start the restricted cycle.
            AllowRelay(out reason);   // sets the relay usage / waiting reason
            return reason;
        }

        // Tray tooltip with license status and how to register.
        public static string TooltipText()
        {
            return "Lisans durumu\n" + StatusText() + "\n\nTıklayın: lisans kaydı (kullanıcı adı / şifre)";
        }

        // ------------------------------------------------------------------ //
        // API helpers (POST to the license server)                           //
        // ------------------------------------------------------------------ //
        static string JsonStr(string json, string key)
        {
            // The regex matches the first quoted string value for the key and allows escaped
            // quotes inside it. A missing key, a null json, or a value that is not a quoted string
            // gives "".
            if (json == null) return "";
            try
            {
                var m = System.Text.RegularExpressions.Regex.Match(json,
                    "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                if (!m.Success) return "";
                // Escapes inside the value, such as \" or \n, are resolved with Regex.Unescape.
                return System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value);
            }
            catch { return ""; }
        }
        static bool JsonBool(string json, string key)
        {
            if (json == null) return false;
            // Only a bare true, in any letter case, matches; a missing key, false, or a quoted
            // "true" all give false.
            return System.Text.RegularExpressions.Regex.IsMatch(json,
                "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*true",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // Read the response body of a non-2xx response (the API returns JSON codes)
        static string ReadErrorBody(WebException we)
        {
            try
            {
                // Without a response, for example on a connection failure, there is no body to
                // read, so "" is returned.
                if (we.Response == null) return "";
                using (var es = we.Response.GetResponseStream())
                using (var sr = new StreamReader(es, Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns true only for a 2xx response whose body was read. In every case code and message
        /// come from the JSON when present. Otherwise they fall back to http, timeout or network,
        /// with a matching message.
        /// </summary>
        static bool ApiPost(string body, out string json, out string code, out string message)
        {
            json = ""; code = ""; message = "";
            try
            {
                // This sets the protocol for the whole process, not just this request; a platform
                // without these values is ignored.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
                catch { }
                var req = (HttpWebRequest)HttpWebRequest.Create(ApiUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Headers["X-API-Key"] = ApiKey;
                req.UserAgent = "solvaTor/1.1";
                // 15 seconds for getting the response and 15 for each read or write on the
                // streams.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.Expect = "";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream())
                    rs.Write(data, 0, data.Length);

                // GetResponse throws a WebException on 4xx and 5xx replies, which sends error
                // responses to the catch below.
                using (var resp = (HttpWebResponse)req.GetResponse())                // throws on 4xx/5xx
                using (var rs = resp.GetResponseStream())
                using (var sr = new StreamReader(rs, Encoding.UTF8))
                    json = sr.ReadToEnd();

                code = JsonStr(json, "code");
                message = JsonStr(json, "message");
                return true;
            }
            catch (WebException we)
            {
                // 4xx responses carry the JSON there; prefer that to supply the code
                json = ReadErrorBody(we);
                code = JsonStr(json, "code");
                message = JsonStr(json, "message");
                if (code.Length == 0)
                {
                    if (we.Status == WebExceptionStatus.ProtocolError) { code = "http"; message = "Sunucu isteği reddetti."; }
                    else if (we.Status == WebExceptionStatus.Timeout) { code = "timeout"; message = "Sunucu zaman aşımı."; }
                    else { code = "network"; message = "Sunucuya ulaşılamadı."; }
                }
                return false;
            }
            catch (Exception ex)
            {
                code = "network"; message = "Bağlantı hatası: " + ex.Message;
                return false;
            }
        }

        // Authenticate user/password -> store the returned license locally
        public static bool Activate(string user, string pass, out string message)
        {
            // The username is trimmed but the password is sent exactly as given; an empty value
            // for either fails before any network call.
            message = "";
            user = (user ?? "").Trim();
            if (user.Length == 0) { message = "Kullanıcı adı gerekli."; return false; }
            if (string.IsNullOrEmpty(pass)) { message = "Şifre gerekli."; return false; }
            // Each value is percent-escaped so an & or = in a username or password cannot break
            // the form body; the machine identifier comes from Settings.LoadId.
            string body = "username=" + Uri.EscapeDataString(user)
                        + "&password=" + Uri.EscapeDataString(pass)
                        + "&machine=" + Uri.EscapeDataString(Settings.LoadId())
                        + "&version=1.1";
            string json, code, msg;
            if (!ApiPost(body, out json, out code, out msg))
            { message = msg.Length > 0 ? msg : "Sunucuya ulaşılamadı."; return false; }
            // An HTTP success is not enough: the JSON must also contain "ok": true.
            if (!JsonBool(json, "ok")) { message = msg.Length > 0 ? msg : "Lisans doğrulanamadı."; return false; }
            var d = new LicData
            {
                User = JsonStr(json, "user"),
                FullName = JsonStr(json, "fullname"),
                Expires = JsonStr(json, "expires"),
                Activated = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            };
            // When the server returns no user name, the name that was typed is stored instead.
            if (d.User.Length == 0) d.User = user;
            // A license whose returned expiry has already passed is rejected and not saved.
            if (!d.IsValid) { message = "Lisansın süresi dolmuş."; return false; }
            // cur and the stored files are updated under the same lock, so other threads never see
            // one without the other.
            lock (sync) { cur = d; WriteLic(d); }
            message = msg.Length > 0 ? msg : "Lisans etkinleştirildi.";
            return true;
        }

        // Re-verify the saved license with the server (silent grace on network failure)
        public static bool Verify(out string message, out bool revoked)
        {
            // Returns true only when the server confirms the license. revoked is set only for the
            // codes inactive, expired and auth, or for a confirmed but expired license; other
            // failures keep the saved license.
            message = ""; revoked = false;
            var d = Current;            // takes the lock internally
            if (d == null || d.User.Length == 0) return false;

            string body = "mode=check&username=" + Uri.EscapeDataString(d.User)
                        + "&machine=" + Uri.EscapeDataString(Settings.LoadId())
                        + "&version=1.1";
            string json, code, msg;
            bool ok = ApiPost(body, out json, out code, out msg);
            if (!ok)
            {
                if (code == "inactive" || code == "expired" || code == "auth")
                {
                    lock (sync) { ClearLocal(); }
                    revoked = true;
                    message = msg.Length > 0 ? msg : "Lisans artık geçerli değil.";
                }
                else
                {
                    // Any other error code, including http, timeout and network, leaves the saved
                    // license and cur unchanged.
                    message = msg;       // network / timeout: silent grace, keep license
                }
                return false;
            }

            if (!JsonBool(json, "ok")) { message = msg; return false; }
            var nd = new LicData
            {
                User = JsonStr(json, "user"),
                FullName = JsonStr(json, "fullname"),
                Expires = System.Text.RegularExpressions.Regex.IsMatch(json, "\"expires\"\\s*:") ? JsonStr(json, "expires") : d.Expires,
                Activated = d.Activated.Length > 0 ? d.Activated : DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            };
            if (nd.User.Length == 0) nd.User = d.User;
            if (nd.FullName.Length == 0) nd.FullName = d.FullName;
            // A confirmed license whose date has passed is removed locally and reported as
            // revoked.
            if (!nd.IsValid) { lock (sync) { ClearLocal(); } revoked = true; message = "Lisansın süresi dolmuş."; return false; }
            lock (sync) { cur = nd; WriteLic(nd); }
            message = msg.Length > 0 ? msg : "Lisans doğrulandı.";
            return true;
        }
    }
}
