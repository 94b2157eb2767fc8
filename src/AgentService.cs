/*
 * Runs as a Windows service that keeps one agent process alive in every active terminal session.
 * OnStart launches a background thread that enumerates sessions every three seconds. For each
 * active session with no live entry in the agents dictionary, it duplicates the service process's
 * own token, moves the copy into that session and starts the same executable with "--agent". The
 * dictionary is shared between that thread and OnStop under a lock; OnStop signals the stop event,
 * waits for the thread, then kills every recorded agent. AgentInfo gives each agent a per-session
 * record file in the same directory as the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace SolvaTor
{
    /// <summary>
    /// The solvaTorSvc service. While it runs, each active user session (console or RDP) has one
    /// "solvaTor.exe --agent" running with the service's SYSTEM token moved into that session, so
    /// the agent can work on the lock screen and UAC desktops; an agent that exits is started again.
    /// </summary>
    internal sealed class AgentService : ServiceBase
    {
        public const string Name = "solvaTorSvc";
        internal static readonly string Dir = License.Dir;
        /// <summary>
        /// Both Log and SvcInstaller.Diagnose use this path; Diagnose prints its last lines.
        /// </summary>
        internal static readonly string LogPath = Path.Combine(Dir, "service.log");
        /// <summary>
        /// Static, so appends from any thread in this process are written one whole line at a time;
        /// it does not coordinate separate processes.
        /// </summary>
        private static readonly object logLock = new object();

        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        /// <summary>
        /// The first two are the level and type passed to DuplicateTokenEx; TokenSessionId is the
        /// information class SetTokenInformation uses to rewrite the session id.
        /// </summary>
        private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
        /// <summary>
        /// Only sessions in this state get an agent; disconnected or listening sessions are
        /// skipped.
        /// </summary>
        private const int WTSActive = 0;

        /// <summary>
        /// Must match the native session entry, because ActiveSessions steps through the returned
        /// array by Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionId;
            public IntPtr pWinStationName;
            public int State;
        }

        /// <summary>
        /// StartAgent sets only cb, which must equal the marshalled size, and lpDesktop; every
        /// other field stays zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr p);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr dup);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int cls, ref uint info, int length);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string app, string cmdLine, IntPtr procAttrs, IntPtr threadAttrs,
            bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        /// <summary>
        /// Set by OnStop and waited on by Watch between rounds; OnStart resets it so the service
        /// can be started again after a stop.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Maps session id to its agent process; Watch and OnStop only touch it under lock(agents).
        /// </summary>
        private readonly Dictionary<uint, Process> agents = new Dictionary<uint, Process>();
        private Thread worker;

        public AgentService()
        {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
        }

        // Zaman damgalı bir satır ekler; asla hata fırlatmaz.
        public static void Log(string s)
        {
            try
            {
                lock (logLock)
                {
                    // The directory is created on every call, so the first line can be written
                    // before anything else has created Dir.
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
                }
            }
            catch { }
        }

        protected override void OnStart(string[] args)
        {
            Log("Hizmet başladı.");
            // Without the reset, a restart after OnStop would find the event still set and Watch
            // would end after its first round.
            stop.Reset();
            // Background, so a thread still inside a native call cannot keep the process alive
            // once the service has returned.
            worker = new Thread(Watch) { IsBackground = true, Name = "solvaTor-Agents" };
            worker.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            // Waits up to 10 s for the current round to finish before the agents are killed.
            if (worker != null) worker.Join(10000);
            lock (agents)
            {
                foreach (Process p in agents.Values)
                {
                    // An agent that already exited or refuses to die is ignored, so the remaining
                    // ones are still stopped.
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
                agents.Clear();
            }
            Log("Hizmet durdu.");
        }

        /// <summary>
        /// Shutdown takes the same path, so agents are killed before the machine goes down.
        /// </summary>
        protected override void OnShutdown() { OnStop(); }

        // Every 3 s, each active session without a live agent gets one.
        private void Watch()
        {
            // The do-while runs one round immediately; WaitOne(3000) then paces the rounds and
            // returns true as soon as stop is set, ending the loop.
            do
            {
                try
                {
                    foreach (uint s in ActiveSessions())
                    {
                        Process p;
                        // The lock covers only the lookup, not StartAgent, so OnStop is never
                        // blocked behind a slow process launch.
                        lock (agents) if (agents.TryGetValue(s, out p) && !p.HasExited) continue;
                        // This also restarts an agent that exited: if session 2 maps to an exited
                        // process, a new one is started and replaces it.
                        p = StartAgent(s);
                        // On failure the stale entry is removed, so the next round, three seconds
                        // later, tries that session again.
                        lock (agents) { if (p != null) agents[s] = p; else agents.Remove(s); }
                    }
                }
                catch (Exception ex) { Log("Ajan denetimi: " + ex.Message); }
            } while (!stop.WaitOne(3000));
        }

        private static List<uint> ActiveSessions()
        {
            var list = new List<uint>();
            IntPtr info;
            int count;
            // If enumeration fails, an empty list is returned and the round starts nothing.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out info, out count)) return list;
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // Entry i lies at info + i × size, computed in 64-bit arithmetic; on x64 the
                    // struct is 24 bytes, so entry 2 starts at offset 48.
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + (long)i * size), typeof(WTS_SESSION_INFO));
                    if (si.State == WTSActive) list.Add(si.SessionId);
                }
            }
            finally { WTSFreeMemory(info); }
            return list;
        }

        /// <summary>
        /// Starts the agent in the session with a copy of this process's token whose session is set
        /// to it, on the interactive desktop. Null on failure, which is logged.
        /// </summary>
        private static Process StartAgent(uint session)
        {
            IntPtr tok = IntPtr.Zero, dup = IntPtr.Zero;
            try
            {
                // The chain short-circuits: the first failing call throws with its own last error.
                // tok and dup stay zero until they are opened, so finally closes only what exists.
                if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ALL_ACCESS, out tok)
                    || !DuplicateTokenEx(tok, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dup)
                    || !SetTokenInformation(dup, TokenSessionId, ref session, 4))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // The agent is this same executable; only the argument differs.
                string exe = Assembly.GetExecutingAssembly().Location;
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                // The quoted path is repeated as the first argument so paths with spaces parse. A
                // null environment, no inherited handles and the exe's folder are used as the
                // working directory.
                if (!CreateProcessAsUser(dup, exe, "\"" + exe + "\" --agent", IntPtr.Zero, IntPtr.Zero, false, 0,
                        IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // Both native handles are closed here; the returned Process is opened separately
                // by id.
                Native.CloseHandle(pi.hThread);
                Native.CloseHandle(pi.hProcess);
                Log("Ajan başlatıldı: oturum " + session + ", PID " + pi.dwProcessId);
                // If the agent has already exited, GetProcessById throws; the catch below then
                // returns null.
                return Process.GetProcessById(pi.dwProcessId);
            }
            catch (Exception ex)
            {
                Log("Ajan başlatılamadı (oturum " + session + "): " + ex.Message);
                return null;
            }
            finally
            {
                // Token handles are closed on every path, including success.
                if (tok != IntPtr.Zero) Native.CloseHandle(tok);
                if (dup != IntPtr.Zero) Native.CloseHandle(dup);
            }
        }
    }

    /// <summary>
    /// The running agent's record, one per session: process id, session, whether a viewer is
    /// connected, and when it was written.
    /// </summary>
    internal static class AgentInfo
    {
        /// <summary>
        /// One file per session, e.g. session 3 gives agent-3.dat in Dir.
        /// </summary>
        internal static string PathFor(int session) { return Path.Combine(AgentService.Dir, "agent-" + session + ".dat"); }

        /// <summary>
        /// Falls back to 0 when the session id cannot be read, so the record then becomes
        /// agent-0.dat.
        /// </summary>
        private static int Session() { try { return Process.GetCurrentProcess().SessionId; } catch { return 0; } }

        public static void Write(bool connected)
        {
            int s = Session();
            // Fields are pid|session|1 or 0|UTC time in round-trip "o" format. Read splits on '|',
            // so field 0 is the pid that SvcInstaller.AgentAlive parses.
            License.WriteAll(PathFor(s), Process.GetCurrentProcess().Id + "|" + s + "|" + (connected ? "1" : "0") + "|" + DateTime.UtcNow.ToString("o"));
        }

        public static void Delete()
        {
            // A missing file or any delete error is ignored.
            try { File.Delete(PathFor(Session())); } catch { }
        }

        // This session's record split into its fields, or null.
        internal static string[] Read()
        {
            // The file is chosen by the caller's own session, so a process in session 1 sees only
            // session 1's record; null when nothing could be read.
            string r = License.TryRead(PathFor(Session()));
            return r == null ? null : r.Split('|');
        }
    }
}
