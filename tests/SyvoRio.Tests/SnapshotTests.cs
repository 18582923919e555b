/*
 * Tests the legacy snapshot endpoints, the update endpoint, routing and the script runner against
 * the shared API server. Each endpoint test writes a snapshot with Env.Snapshot, with its hash
 * recorded or deliberately stale, then checks the JSON-quoted body, the fixed error strings and
 * content negotiation. The last test points the static install folder at a slow shell script and
 * calls ScriptAllRun twice, restoring the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SyvoRio.API;
using Xunit;

namespace SyvoRio.Tests
{
    public class SnapshotTests : EnvTest
    {
        /// <summary>
        /// Each row pairs an endpoint with its snapshot file, its registry hash value and the text
        /// it returns when the hash does not match.
        /// </summary>
        [Theory]
        [InlineData("activeusers", "output.txt", "uhash", "Hatali Dosya")]
        [InlineData("allusers", "allusers.txt", "auhash", "Hatali Dosya")]
        [InlineData("allgroups", "allgroups.txt", "aghash", "Hatali Dosya")]
        [InlineData("groups", "output_groups.txt", "ghash", "Hatali Dosya")]
        [InlineData("groupmembers", "group_members.txt", "gmhash", "Hata")]
        public void LegacyGetServesItsFileOnlyWhileItsHashMatches(string endpoint, string file, string regName, string mismatch)
        {
            Env.Snapshot(file, endpoint + " line 1\r\nline 2", regName);
            Reply reply = Env.Send("GET", "api/" + endpoint);
            Assert.Equal(200, reply.Status);
            // The body is read as windows-1254 because the snapshot is served in that encoding,
            // with the CRLF escaped inside a JSON string.
            Assert.Equal("\"" + endpoint + " line 1\\r\\nline 2\"", Encoding.GetEncoding(1254).GetString(reply.Body));
            Assert.StartsWith("application/json", reply.ContentType);

            // The rewrite leaves the stored hash unchanged, so the file no longer matches it.
            Env.Snapshot(file, "edited by hand", null);
            Assert.Equal("\"" + mismatch + "\"", Env.Send("GET", "api/" + endpoint).Text);
            // A wrong key answers with this text rather than with an error status.
            Assert.Equal("\"Hatali Parametre\"", Env.Send("GET", "api/" + endpoint, "wrong").Text);
        }

        [Fact]
        public void LegacyGetNegotiatesMediaTypeAndCharset()
        {
            Env.Snapshot("allusers.txt", "şule\r\nçağrı", "auhash");
            // allusers keeps windows-1254 even when UTF-16 is asked for, while activeusers honours
            // the request.
            Reply users = Env.Send("GET", "api/allusers", Env.Key, null, null, "Accept-Charset", "utf-16");
            Assert.Equal("application/json; charset=windows-1254", users.ContentType);
            Assert.Equal("\"şule\\r\\nçağrı\"", Encoding.GetEncoding(1254).GetString(users.Body));

            Env.Snapshot("output.txt", "şule*192.0.2.5", "uhash");
            Reply utf16 = Env.Send("GET", "api/activeusers", Env.Key, null, null, "Accept-Charset", "utf-16");
            Assert.Equal("application/json; charset=utf-16", utf16.ContentType);
            // FF FE is the UTF-16 little-endian byte order mark, so the text is decoded from byte
            // 2.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, utf16.Body.Take(2));
            Assert.Equal("\"şule*192.0.2.5\"", Encoding.Unicode.GetString(utf16.Body, 2, utf16.Body.Length - 2));

            // JSON is ranked at q=0.5 and XML at the default 1, so XML wins and is sent as a
            // serialized string element in UTF-8.
            Reply xml = Env.Send("GET", "api/activeusers", Env.Key, null, null, "Accept", "application/json;q=0.5, application/xml");
            Assert.Equal("application/xml; charset=utf-8", xml.ContentType);
            Assert.Equal("<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">şule*192.0.2.5</string>", xml.Text);
        }

        [Fact]
        public void UpdateServesTheFileOnlyWhenItsFlagIsSetAndItsHashMatches()
        {
            Env.Snapshot("group_members.txt", "Staff:alice", "gmhash");
            // The flag file's "1" marks the snapshot as changed.
            Env.Snapshot("group_members_up.txt", "1\r\n", null);
            Assert.Equal("\"Staff:alice\"", Env.Send("GET", "api/update/groupmembers").Text);
            Env.Snapshot("group_members.txt", "edited by hand", null);
            // The flag is set but the hash is stale.
            Assert.Equal("\"hata\"", Env.Send("GET", "api/update/groupmembers").Text);
            Env.Snapshot("group_members_up.txt", "0", null);
            // The flag is "0" and the hash is still stale, yet the answer is NOCHANGE, so the flag
            // is checked before the hash.
            Assert.Equal("\"NOCHANGE\"", Env.Send("GET", "api/update/groupmembers").Text);
            // An unknown name and a wrong key give the same answer.
            Assert.Equal("\"Hatali Parametre\"", Env.Send("GET", "api/update/everything").Text);
            Assert.Equal("\"Hatali Parametre\"", Env.Send("GET", "api/update/groupmembers", "wrong").Text);
        }

        [Fact]
        public void UnknownRoutesAnswer404AndOtherMethods405()
        {
            Assert.Equal(404, Env.Send("GET", "api/nothing").Status);
            Assert.Equal(404, Env.Send("GET", "other/allusers").Status);
            Assert.Equal(404, Env.Send("GET", "api/control/x").Status);
            // An empty path segment is not treated as a single slash.
            Assert.Equal(404, Env.Send("GET", "api//allusers").Status);
            // A known GET route called with another method answers 405 and names GET in Allow.
            Reply post = Env.Send("POST", "api/allusers", Env.Key, "x", "text/plain");
            Assert.Equal(405, post.Status);
            Assert.Equal("GET", post.Headers["Allow"]);
            // api/control exists but does not accept GET.
            Assert.Equal(405, Env.Send("GET", "api/control").Status);
        }

        [Fact]
        public void ScriptAllRunDoesNotStartAScriptThatIsStillRunning()
        {
            string dir = Env.Root + "slow/";
            Directory.CreateDirectory(dir + "scripts");
            // A shell script saved under the .exe name; it logs each start, then exec replaces the
            // shell with sleep, so the same process stays alive for 30 seconds.
            File.WriteAllText(dir + "scripts/all_users.exe", "#!/bin/sh\necho started >> " + dir + "runs.txt\nexec sleep 30\n");
            Process.Start("chmod", "+x " + dir + "scripts/all_users.exe").WaitForExit();
            var service = new APIServiceTest();
            // installDir is static and other tests rely on the real install folder, so it is saved
            // here and restored in finally.
            string installed = APIServiceTest.installDir;
            APIServiceTest.installDir = dir;
            // The private map from script file name to its started process, read through
            // reflection.
            var running = (Dictionary<string, Process>)typeof(APIServiceTest).GetField("_running", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            try
            {
                // The first call starts the script; the second, a second later, must see it still
                // running and start nothing, so runs.txt keeps a single line.
                service.ScriptAllRun();
                Thread.Sleep(1000);
                service.ScriptAllRun();
                Thread.Sleep(1000);
                Assert.Equal(new[] { "started" }, File.ReadAllLines(dir + "runs.txt"));
                Assert.False(running["all_users.exe"].HasExited);
            }
            finally
            {
                APIServiceTest.installDir = installed;
                // Kills the sleeping script so it does not outlive the test.
                running["all_users.exe"].Kill();
            }
        }
    }
}
