/*
 * Tests the service class and the Common helpers. One test drives the non-public OnStart and
 * OnStop through reflection as the service host would, with the address and port taken from
 * parameter files, then checks the log, an HTTPS request and the snapshot the refresh scripts
 * produce. The rest test key comparison, old-log purging, logging and FailureLimiter with fixed
 * timestamps, so no result depends on the clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SyvoRio.Tests
{
    public class ServiceTests : EnvTest
    {
        static void Call(APIServiceTest service, string method, params object[] args)
        {
            // Finds the non-public instance method by name; an exception thrown inside reaches the
            // test wrapped in TargetInvocationException.
            typeof(APIServiceTest).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        // As mono-service drives it: OnStart, then OnStop.
        [Fact]
        public void OnStartServesTheApiOverHttpsAndOnStopClosesIt()
        {
            int port = Env.FreePort();
            // The service reads its bind address and port from these newline-terminated files.
            File.WriteAllText(Env.Install + "parameter/ip.txt", "127.0.0.1\n");
            File.WriteAllText(Env.Install + "parameter/port.txt", port + "\n");
            string url = "https://127.0.0.1:" + port + "/api/allusers?format=json";
            var service = new APIServiceTest();
            try
            {
                // OnStart takes a string array, so it is wrapped in an object array instead of
                // being spread as separate arguments.
                Call(service, "OnStart", new object[] { new string[0] });
                Assert.Contains("Listening on https://127.0.0.1:" + port + "/ (pin sha256//", Env.TodayLog());
                Assert.Contains("Service Started successfully", Env.TodayLog());
                Reply reply = Env.Send("GET", url);
                Assert.Equal(200, reply.Status);
                Assert.Contains("\"sam\":\"alice\"", reply.Text);
                // The refresh scripts started with the service write the snapshot it serves.
                const string users = "\"alice\\r\\nbob\\r\\ncarol\\r\\ndave\\r\\nerin\\r\\n\"";
                string served = null;
                // The scripts run asynchronously, so this polls up to 100 times with 100 ms
                // pauses, about ten seconds, and stops once the served list matches.
                for (int i = 0; i < 100 && served != users; i++, Thread.Sleep(100))
                    served = Env.Send("GET", "https://127.0.0.1:" + port + "/api/allusers").Text;
                Assert.Equal(users, served);
            }
            finally
            {
                // Runs even if an assertion failed, so the certificate, its bindings and its
                // thumbprint are gone before other tests run.
                Call(service, "OnStop");
                HttpsSetup.Remove();
                Env.DeleteRegValue("certthumb");
            }
            Assert.Contains("Service Stopped successfully", Env.TodayLog());
            // With the listener closed there is no response, so Send lets the WebException
            // through.
            Assert.Throws<WebException>(() => Env.Send("GET", url));
        }

        [Fact]
        public void KeyEqualsMatchesOnlyTheWholeKey()
        {
            Assert.True(Common.KeyEquals("ABC123", "ABC123"));
            Assert.False(Common.KeyEquals("ABC123", "ABC124"));
            Assert.False(Common.KeyEquals("ABC123", "ABC"));
            Assert.False(Common.KeyEquals("ABC123", "ABC1234"));
            // Two empty strings do not count as a match, and neither does null on either side.
            Assert.False(Common.KeyEquals("", ""));
            Assert.False(Common.KeyEquals(null, "x"));
            Assert.False(Common.KeyEquals("ABC123", null));
        }

        [Fact]
        public void DeleteOldLogsKeepsEightDailyFilesAndOtherNames()
        {
            string dir = Env.Root + "purge/";
            Directory.CreateDirectory(dir);
            // A fixed date keeps the file names predictable: twelve daily files from 2026-03-10
            // back to 2026-02-27.
            var today = new DateTime(2026, 3, 10);
            for (int i = 0; i < 12; i++) File.WriteAllText(dir + "Log_" + today.AddDays(-i).ToString("yyyy-MM-dd") + ".txt", "x");
            File.WriteAllText(dir + "Log_old.txt", "x");
            // Eight dated files stay, 03-10 back to 03-03, plus Log_old.txt, whose name is not a
            // date, making nine; the oldest kept, 03-03, sorts first.
            Common.DeleteOldLogs(dir, today);
            string[] left = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(9, left.Length);
            Assert.Equal("Log_2026-03-03.txt", left[0]);
            Assert.Contains("Log_old.txt", left);
        }

        [Fact]
        public void LogAppendsALineToTodaysFile()
        {
            Common.Log("first line");
            Common.Log("second line");
            string[] lines = Env.TodayLog().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Only the last two lines are checked because earlier tests have already logged today.
            Assert.EndsWith(" first line", lines[lines.Length - 2]);
            Assert.EndsWith(" second line", lines[lines.Length - 1]);
        }

        [Fact]
        public void FailureLimiterCountsFromTheFirstFailureResetsAndRestartsAfterTheWindow()
        {
            // Three failures within 15 minutes block a key. Failures at 0, 10 and 12 minutes give
            // three, so the key is blocked at exactly 15, which shows the window end is still
            // inside.
            var limiter = new FailureLimiter(3, TimeSpan.FromMinutes(15));
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
            limiter.Fail("ip", t0);
            limiter.Fail("ip", t0.AddMinutes(10));
            Assert.False(limiter.IsBlocked("ip", t0.AddMinutes(10)));
            limiter.Fail("ip", t0.AddMinutes(12));
            Assert.True(limiter.IsBlocked("ip", t0.AddMinutes(15)));
            // Counts are kept per key.
            Assert.False(limiter.IsBlocked("other", t0.AddMinutes(15)));
            // The window runs from the first failure, not the last.
            Assert.False(limiter.IsBlocked("ip", t0.AddMinutes(15).AddSeconds(1)));
            // After the window the count restarts at one.
            limiter.Fail("ip", t0.AddMinutes(16));
            // With the 16-minute failure as one, this makes two, which is still below the limit.
            limiter.Fail("ip", t0.AddMinutes(17));
            Assert.False(limiter.IsBlocked("ip", t0.AddMinutes(17)));
            limiter.Fail("ip", t0.AddMinutes(18));
            Assert.True(limiter.IsBlocked("ip", t0.AddMinutes(18)));
            limiter.Reset("ip");
            Assert.False(limiter.IsBlocked("ip", t0.AddMinutes(18)));
        }
    }
}
