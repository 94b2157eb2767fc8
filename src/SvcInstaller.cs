/*
 * Registers, removes and inspects the service through the Service Control Manager. Install copies
 * the running executable into a fixed Program Files folder unless it already runs from there,
 * registers that copy with "--service" and starts it. Uninstall asks the service to stop, polls
 * for up to 10 s, then deletes it. State opens handles with only connect and query rights;
 * IsInstalled and Diagnose build on it, and Diagnose adds the per-session agent record and the
 * log's tail.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace SolvaTor
{
    /// <summary>
    /// Installs solvaTorSvc: the program is copied to Program Files\solvaTor and registered to start
    /// automatically as LocalSystem with "--service". Install and Uninstall throw with a message
    /// for the user on failure.
    /// </summary>
    internal static class SvcInstaller
    {
        private const uint SC_MANAGER_CONNECT = 0x0001, SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_QUERY_STATUS = 0x0004, SERVICE_STOP = 0x0020, DELETE = 0x10000, SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_AUTO_START = 2, SERVICE_ERROR_NORMAL = 1;
        private const uint SERVICE_CONTROL_STOP = 1, SERVICE_STOPPED = 1, SERVICE_RUNNING = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scm, string name, string display, uint access, uint type, uint start,
            uint error, string binaryPath, string group, IntPtr tag, string dependencies, string account, string password);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartService(IntPtr svc, int argc, string[] argv);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr svc, uint control, out SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr svc, out SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr svc);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr h);

        /// <summary>
        /// Reads the last Win32 error, so it must be called right after the failing call, before
        /// another native call overwrites it.
        /// </summary>
        private static string Err(string what)
        {
            return what + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        public static void Install()
        {
            // Checked first, so a repeated install fails before anything is copied.
            if (IsInstalled()) throw new Exception("solvaTor hizmeti zaten kurulu.");
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "solvaTor");
            string exe = Path.GetFullPath(Path.Combine(dir, "solvaTor.exe"));
            string self = Assembly.GetExecutingAssembly().Location;
            Directory.CreateDirectory(dir);
            // The copy is skipped when already running from the target path, compared
            // case-insensitively; otherwise any older copy is overwritten.
            if (!string.Equals(Path.GetFullPath(self), exe, StringComparison.OrdinalIgnoreCase)) File.Copy(self, exe, true);

            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Exception(Err("Hizmet yöneticisi açılamadı (yönetici izni gerekir)"));
            try
            {
                // A null account registers the service as LocalSystem; the binary path is quoted
                // for spaces.
                IntPtr svc = CreateService(scm, AgentService.Name, "solvaTor", SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, "\"" + exe + "\" --service", null, IntPtr.Zero, null, null, null);
                if (svc == IntPtr.Zero) throw new Exception(Err("Hizmet kaydedilemedi"));
                try
                {
                    // A start failure throws although the service remains registered, as the
                    // message says.
                    if (!StartService(svc, 0, null)) throw new Exception(Err("Hizmet kuruldu ama başlatılamadı"));
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
            AgentService.Log("Hizmet kuruldu: " + exe);
        }

        // Stops the service (waiting up to 10 s) and removes it.
        public static void Uninstall()
        {
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Exception(Err("Hizmet yöneticisi açılamadı (yönetici izni gerekir)"));
            try
            {
                IntPtr svc = OpenService(scm, AgentService.Name, SERVICE_STOP | SERVICE_QUERY_STATUS | DELETE);
                if (svc == IntPtr.Zero) throw new Exception("solvaTor hizmeti kurulu değil.");
                try
                {
                    SERVICE_STATUS st;
                    // The result is ignored, so an already-stopped service still goes on to the
                    // wait and delete.
                    ControlService(svc, SERVICE_CONTROL_STOP, out st);
                    // Polls every 250 ms for at most 40 tries (10 s), stopping early once stopped
                    // or if the query fails.
                    for (int i = 0; i < 40 && QueryServiceStatus(svc, out st) && st.dwCurrentState != SERVICE_STOPPED; i++) Thread.Sleep(250);
                    // Deletion proceeds even if the stop did not finish within the wait.
                    if (!DeleteService(svc)) throw new Exception(Err("Hizmet kaldırılamadı"));
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
            AgentService.Log("Hizmet kaldırıldı.");
        }

        public static bool IsInstalled()
        {
            // State returns 0 only when the manager or the service cannot be opened.
            return State() != 0;
        }

        // The service's state (SERVICE_RUNNING, SERVICE_STOPPED, ...), or 0 when it is not installed.
        private static uint State()
        {
            IntPtr scm = IntPtr.Zero, svc = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero) return 0;
                svc = OpenService(scm, AgentService.Name, SERVICE_QUERY_STATUS);
                if (svc == IntPtr.Zero) return 0;
                SERVICE_STATUS st;
                // If the service opens but the query fails, STOPPED is reported rather than 0, so
                // it still counts as installed.
                return QueryServiceStatus(svc, out st) ? st.dwCurrentState : SERVICE_STOPPED;
            }
            catch { return 0; }
            finally
            {
                if (svc != IntPtr.Zero) CloseServiceHandle(svc);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
        }

        // This session's agent record exists and its process is still running.
        public static bool AgentAlive()
        {
            string[] rec = AgentInfo.Read();
            int pid;
            // A record with no numeric first field counts as not running.
            if (rec == null || rec.Length < 1 || !int.TryParse(rec[0], out pid)) return false;
            // GetProcessById throws for an unknown pid, which yields false; the Process is
            // disposed after the check.
            try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch { return false; }
        }

        // Kısa durum metni: hizmet, ajan kaydı ve günlüğün son satırları.
        public static string Diagnose()
        {
            uint s = State();
            // States other than running and stopped print their number, e.g. 2 gives "durum 2".
            string txt = "Hizmet: " + (s == 0 ? "kurulu değil" : s == SERVICE_RUNNING ? "çalışıyor" : s == SERVICE_STOPPED ? "durdu" : "durum " + s);
            string[] rec = AgentInfo.Read();
            // rec[0] always exists, since Split returns at least one element.
            txt += "\nAjan kaydı: " + (rec == null ? "yok" : "PID " + rec[0] + (AgentAlive() ? " (çalışıyor)" : " (çalışmıyor)"));
            try
            {
                string[] lines = File.ReadAllLines(AgentService.LogPath);
                txt += "\nGünlük:";
                // Last five lines: with 12 lines, i runs from 7 to 11; with 3, all are printed.
                for (int i = Math.Max(0, lines.Length - 5); i < lines.Length; i++) txt += "\n  " + lines[i];
            }
            catch { txt += "\nGünlük okunamadı."; }
            return txt;
        }
    }
}
