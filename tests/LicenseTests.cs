/*
 * xUnit tests for License: activation against a local server from Stubs.LicenseServer, reached
 * through the SOLVATOR_LICENSE_API environment variable; the relay window after the trial, driven
 * by reflection on private members; and which targets count as local. The first two change
 * process-wide state and put it back in finally.
 */
using System;
using System.Reflection;
using Xunit;

namespace SolvaTor.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void ActivateIsRefusedByTheServerAndNothingIsSaved()
        {
            // A free port keeps the local server from colliding with anything already listening.
            int port = SessionTests.FreePort();
            var server = Stubs.LicenseServer.Start(port);
            Environment.SetEnvironmentVariable("SOLVATOR_LICENSE_API", "http://127.0.0.1:" + port + "/api.php");
            try
            {
                string msg;
                // A blank username is refused with its own message.
                Assert.False(License.Activate("  ", "x", out msg));
                Assert.Equal("Kullanıcı adı gerekli.", msg);
                // The server refuses these credentials, and the message echoes the username.
                Assert.False(License.Activate("ayse", "parola1", out msg));
                Assert.Equal("Kullanıcı adı veya şifre hatalı: ayse", msg);
                // A refused activation leaves no licence saved and the program unregistered.
                Assert.Null(License.Current);
                Assert.False(License.IsRegistered);
            }
            finally { server.Stop(); Environment.SetEnvironmentVariable("SOLVATOR_LICENSE_API", null); }
        }

        // After the trial the relay opens for 5 minutes, then closes for 5, from the restricted window's start.
        [Fact]
        public void RelayDuringTrialAndRestrictedWindowAfter()
        {
            string why;
            // Requires the stored trial to still be running on the test machine.
            Assert.False(License.TrialExpired);
            Assert.True(License.AllowRelay(out why));
            Assert.StartsWith("Deneme sürümü: ", why);

            // Private members reached by reflection, so these names must match License exactly.
            var start = typeof(License).GetField("trialStart", BindingFlags.NonPublic | BindingFlags.Static);
            var limit = typeof(License).GetMethod("WriteLimitStart", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = start.GetValue(null);
            try
            {
                // Thirty-one days back puts the trial past its end.
                start.SetValue(null, DateTime.UtcNow.AddDays(-31));
                // A window that started 2 minutes ago is in its open half, with 5 − 2 = 3 minutes
                // of relay left.
                limit.Invoke(null, new object[] { DateTime.UtcNow.AddMinutes(-2) });
                Assert.True(License.AllowRelay(out why));
                Assert.Equal("Deneme bitti: 3 dk relay kullanımı", why);
                // Seven minutes ago falls in the closed half (minutes 5 to 10), with 10 − 7 = 3
                // minutes of waiting left.
                limit.Invoke(null, new object[] { DateTime.UtcNow.AddMinutes(-7) });
                Assert.False(License.AllowRelay(out why));
                Assert.Equal("Deneme bitti: 3 dk bekleme (relay)", why);
            }
            finally { start.SetValue(null, saved); }
        }

        [Fact]
        public void LocalTargets()
        {
            // Private-range and loopback addresses count as local with or without a port,
            // including a bracketed IPv6 address; public addresses do not.
            Assert.True(License.IsLocalTarget("192.168.1.20"));
            Assert.True(License.IsLocalTarget("10.0.0.5:3389"));
            Assert.True(License.IsLocalTarget("[::1]:7770"));
            Assert.False(License.IsLocalTarget("203.0.113.7"));
            Assert.False(License.IsLocalTarget("203.0.113.7:7770"));
        }
    }
}
