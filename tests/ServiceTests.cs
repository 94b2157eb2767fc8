/*
 * Checks two service helpers. The first test writes the agent record file and then rewrites it
 * with the ID of a process that has already exited. AgentAlive must report true only while the
 * recorded process is running and the record exists. The second test installs and uninstalls the
 * service in a throwaway folder chosen through an environment variable and the working directory.
 * Both process-wide settings are restored in a finally block, so later tests see the original
 * values.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolvaTor.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AgentAliveFollowsTheRecordedProcess()
        {
            try
            {
                // The record written here names the running test process, so AgentAlive has a live
                // process to find.
                AgentInfo.Write(false);
                Assert.True(SvcInstaller.AgentAlive());
                // The process is waited on until it exits, so its ID is known to belong to a
                // process that is no longer running.
                var p = Process.Start(new ProcessStartInfo("mono", "--version") { UseShellExecute = false, RedirectStandardOutput = true });
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The record is keyed by the current session ID, and its fields are separated by
                // '|', with the process ID first.
                File.WriteAllText(AgentInfo.PathFor(Process.GetCurrentProcess().SessionId), p.Id + "|0|0|" + DateTime.UtcNow.ToString("o"));
                Assert.False(SvcInstaller.AgentAlive());
            }
            finally { AgentInfo.Delete(); }
            // Once the record is deleted, AgentAlive has nothing to follow and returns false.
            Assert.False(SvcInstaller.AgentAlive());
        }

        // Through the service-manager stand-in: a table in its own folder, the copy in the working folder.
        [Fact]
        public void InstallThenUninstall()
        {
            // Eight hex characters of a new GUID give each run its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string cwd = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("WINSTUB_SCM_DIR", Path.Combine(dir, "scm"));
            Environment.CurrentDirectory = dir;
            try
            {
                Assert.False(SvcInstaller.IsInstalled());
                SvcInstaller.Install();
                Assert.True(SvcInstaller.IsInstalled());
                Assert.Contains("Hizmet: çalışıyor", SvcInstaller.Diagnose());
                // A second Install on an installed service must throw a plain Exception with
                // exactly this message.
                Assert.Equal("solvaTor hizmeti zaten kurulu.", Assert.Throws<Exception>(() => SvcInstaller.Install()).Message);
                SvcInstaller.Uninstall();
                Assert.False(SvcInstaller.IsInstalled());
                Assert.Equal("solvaTor hizmeti kurulu değil.", Assert.Throws<Exception>(() => SvcInstaller.Uninstall()).Message);
            }
            finally
            {
                // The working directory and the environment variable belong to the whole process.
                // They are reset here even when an assertion fails, so later tests do not run in
                // the temporary folder.
                Environment.CurrentDirectory = cwd;
                Environment.SetEnvironmentVariable("WINSTUB_SCM_DIR", null);
            }
        }
    }
}
