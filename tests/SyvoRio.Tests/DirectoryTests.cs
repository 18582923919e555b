/*
 * Checks the directory and login endpoints end to end through Env.Send, and also calls
 * ADUsersController's static helpers directly, comparing status codes, JSON fields and plain-text
 * answers against the directory fixture the environment provides. The tests cover the JSON
 * listings (counts, flags, group members, sessions taken from a snapshot written with
 * Env.Snapshot) and the refusals for a wrong format, a wrong key or an unreadable snapshot or
 * directory. They also cover the legacy plain-text control answers, every accepted body form,
 * every failure reason, and two throttles: failed passwords per user and domain, and wrong keys
 * per address. Item and Login are the shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SyvoRio.API;
using Xunit;

namespace SyvoRio.Tests
{
    public class DirectoryTests : EnvTest
    {
        /// <summary>
        /// GUIDs of the four groups in the fixture; a good login by alice is expected to list them
        /// in exactly this order.
        /// </summary>
        const string Users = "6f1c1a52-3b1e-4c2a-9d51-0a6b1d5e0001", Remote = "6f1c1a52-3b1e-4c2a-9d51-0a6b1d5e0002",
            Staff = "6f1c1a52-3b1e-4c2a-9d51-0a6b1d5e0003", Yonetim = "6f1c1a52-3b1e-4c2a-9d51-0a6b1d5e0004";

        /// <summary>
        /// Returns the one entry of reply.Json[list] whose string field equals value; Single throws
        /// when there is none or more than one, so a missing or duplicated entry fails the test
        /// with an exception rather than an assertion.
        /// </summary>
        static Dictionary<string, object> Item(Reply reply, string list, string field, string value)
        {
            return ((object[])reply.Json[list]).Cast<Dictionary<string, object>>().Single(i => (string)i[field] == value);
        }

        /// <summary>
        /// Posts to api/control with the right key; format defaults to ?format=json, and passing ""
        /// reaches the legacy endpoint whose answer is checked through Text instead of Json.
        /// </summary>
        static Reply Login(string body, string contentType = "application/json", string format = "?format=json")
        {
            return Env.Send("POST", "api/control" + format, Env.Key, body, contentType);
        }

        [Fact]
        public void DirectoryJsonListsUsersGroupsNestedMembersAndSessions()
        {
            Reply users = Env.Send("GET", "api/allusers?format=json");
            Assert.Equal(200, users.Status);
            // counts.users must be 5, and the sam WS01$ must not appear among the listed users.
            Assert.Equal(5L, Convert.ToInt64(((Dictionary<string, object>)users.Json["counts"])["users"]));
            Assert.Null(((object[])users.Json["users"]).Cast<Dictionary<string, object>>().FirstOrDefault(u => (string)u["sam"] == "WS01$"));
            Assert.Equal(false, Item(users, "users", "sam", "bob")["enabled"]);
            Assert.Equal(true, Item(users, "users", "sam", "carol")["locked"]);
            Assert.Equal("2026-01-01T00:00:00Z", Item(users, "users", "sam", "dave")["expires"]);
            Assert.Equal("alice@corp.example", Item(users, "users", "sam", "alice")["upn"]);

            Reply groups = Env.Send("GET", "api/allgroups?format=json");
            Assert.Equal("S-1-5-21-1111111111-2222222222-3333333333-1105", Item(groups, "groups", "guid", Yonetim)["sid"]);

            Reply members = Env.Send("GET", "api/groupmembers?format=json");
            // Assert.Equal compares the arrays element by element, so the members must come back
            // in this sorted order; dave is in Domain Users but not in Remote Access.
            Assert.Equal(new object[] { "alice", "carol", "erin" }, Item(members, "groups", "name", "Remote Access")["members"]);
            Assert.Equal(new object[] { "alice", "carol", "dave", "erin" }, Item(members, "groups", "name", "Domain Users")["members"]);

            // Each session is written as sam*address, with sessions joined by &; ghost has no
            // directory user, so its guid is expected to be null, while alice's resolves to her
            // GUID.
            Env.Snapshot("output.txt", "alice*192.0.2.10&ghost*192.0.2.99", "uhash");
            Reply active = Env.Send("GET", "api/activeusers?format=json");
            Assert.Equal("a7d3c0de-5f41-4e8b-b2a9-3c4d5e6f0001", Item(active, "users", "sam", "alice")["guid"]);
            Assert.Null(Item(active, "users", "sam", "ghost")["guid"]);
        }

        [Fact]
        public void DirectoryJsonRefusesOtherFormatsWrongKeysAndAnUnreadableDirectory()
        {
            // A format other than json gives 400 and a wrong key gives 401, checked before
            // anything is read.
            Assert.Equal(400, Env.Send("GET", "api/allusers?format=xml").Status);
            Assert.Equal(401, Env.Send("GET", "api/allgroups?format=json", "wrong").Status);
            Env.Snapshot("output.txt", "alice*192.0.2.10", "uhash");
            // Rewrites output.txt with text not in the sam*address form and null as the last
            // argument; activeusers is then expected to answer 503, not an empty list.
            Env.Snapshot("output.txt", "edited by hand", null);
            Assert.Equal(503, Env.Send("GET", "api/activeusers?format=json").Status);

            string ldif = Environment.GetEnvironmentVariable("DC_LDIF");
            // GetField returns null if AdSnapshot has no private static field named _cached, and
            // SetValue then throws NullReferenceException, so renaming that field breaks this test
            // at run time.
            typeof(AdSnapshot).GetField("_cached", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Environment.SetEnvironmentVariable("DC_LDIF", Env.Root + "missing.ldif");
            try
            {
                Reply reply = Env.Send("GET", "api/groupmembers?format=json");
                Assert.Equal(503, reply.Status);
                Assert.Equal(false, reply.Json["ok"]);
                // With the directory unreadable, a login with a good password is also expected to
                // answer 503 rather than a failure reason.
                Assert.Equal(503, Login("{\"User\":\"alice\",\"Pass\":\"Alice-Pass1\"}").Status);
            }
            finally { Environment.SetEnvironmentVariable("DC_LDIF", ldif); }
        }

        [Fact]
        public void LegacyControlAnswersTrueFalseOrBadParameter()
        {
            // The C# literal CORP\\\\alice becomes CORP\\alice in the JSON text, which decodes to
            // CORP\alice, a domain-prefixed name that must still log in.
            Assert.Equal("True", Login("{\"User\":\"CORP\\\\alice\",\"Pass\":\"Alice-Pass1\"}", format: "").Text);
            Assert.Equal("False", Login("{\"User\":\"erin\",\"Pass\":\"wrong\"}", format: "").Text);
            // An empty password gives the text Hatali Parametre, not False.
            Assert.Equal("Hatali Parametre", Login("{\"User\":\"alice\",\"Pass\":\"\"}", format: "").Text);
            // text/plain is refused with 415 on the legacy path as well.
            Assert.Equal(415, Login("User=alice&Pass=Alice-Pass1", "text/plain", "").Status);
        }

        /// <summary>
        /// The same login in three forms: JSON with a domain prefix; a URL-encoded UPN (%40 decodes
        /// to @) with a Domain field; and DataContract XML, whose root element name and namespace
        /// must match the SteamData contract for the body to bind.
        /// </summary>
        [Theory]
        [InlineData("{\"User\":\"CORP\\\\alice\",\"Pass\":\"Alice-Pass1\"}", "application/json")]
        [InlineData("User=alice%40corp.example&Pass=Alice-Pass1&Domain=corp.example", "application/x-www-form-urlencoded")]
        [InlineData("<ADUsersController.SteamData xmlns=\"http://schemas.datacontract.org/2004/07/SyvoRio.API\"><Pass>Alice-Pass1</Pass><User>alice</User></ADUsersController.SteamData>", "application/xml")]
        public void JsonControlAcceptsAGoodLoginInEveryBodyForm(string body, string contentType)
        {
            Reply reply = Login(body, contentType);
            Assert.Equal(200, reply.Status);
            Assert.Equal("OK", reply.Json["result"]);
            Assert.Equal("alice", reply.Json["sam"]);
            Assert.Equal("a7d3c0de-5f41-4e8b-b2a9-3c4d5e6f0001", reply.Json["guid"]);
            Assert.Equal(new object[] { Users, Remote, Staff, Yonetim }, reply.Json["groups"]);
        }

        [Theory]
        [InlineData("alice", "wrong", "BADPASS")]
        [InlineData("nobody", "x", "NOUSER")]
        [InlineData("OTHER\\\\alice", "Alice-Pass1", "NOUSER")]
        [InlineData("bob", "Bob-Pass1", "DISABLED")]
        [InlineData("carol", "Carol-Pass1", "LOCKED")]
        [InlineData("dave", "Dave-Pass1", "EXPIRED")]
        [InlineData("erin", "Erin-Pass1", "PWEXPIRED")]
        public void JsonControlReportsWhyALoginFails(string user, string pass, string result)
        {
            Reply reply = Login("{\"User\":\"" + user + "\",\"Pass\":\"" + pass + "\"}");
            Assert.Equal(200, reply.Status);
            Assert.Equal(result, reply.Json["result"]);
            // A failed login still answers 200, with the reason in result and an empty groups
            // array.
            Assert.Empty((object[])reply.Json["groups"]);
        }

        [Fact]
        public void JsonControlRefusesBadRequests()
        {
            // An empty Domain and a non-json format give 400, a text/plain body gives 415, and a
            // domain that is not the agent's gives 503.
            Assert.Equal(400, Login("{\"User\":\"alice\",\"Pass\":\"x\",\"Domain\":\"\"}").Status);
            Assert.Equal(400, Login("{\"User\":\"alice\",\"Pass\":\"x\"}", format: "?format=xml").Status);
            Assert.Equal(415, Login("User=alice", "text/plain").Status);
            Assert.Equal(503, Login("{\"User\":\"alice\",\"Pass\":\"x\",\"Domain\":\"elsewhere.example\"}").Status);
        }

        [Fact]
        public void FiveWrongPasswordsBlockTheLogin()
        {
            // Each of the five wrong passwords still reports BADPASS; the sixth attempt is refused
            // with 429 despite the right password and with ALICE/corp in other letter case, so the
            // counter ignores case.
            for (int i = 0; i < 5; i++) Assert.Equal("BADPASS", Login("{\"User\":\"alice\",\"Pass\":\"guess" + i + "\",\"Domain\":\"CORP\"}").Json["result"]);
            Assert.Equal(429, Login("{\"User\":\"ALICE\",\"Pass\":\"Alice-Pass1\",\"Domain\":\"corp\"}").Status);
            // Once the user is blocked, the legacy endpoint answers False instead of 429.
            Assert.Equal("False", Login("{\"User\":\"alice\",\"Pass\":\"Alice-Pass1\",\"Domain\":\"CORP\"}", format: "").Text);
            // Another domain spelling is another counter.
            Assert.Equal("OK", Login("{\"User\":\"alice\",\"Pass\":\"Alice-Pass1\",\"Domain\":\"corp.example\"}").Json["result"]);
        }

        [Fact]
        public void TwentyWrongKeysBlockTheAddressEvenWithTheRightKey()
        {
            const string ip = "198.51.100.20";
            // Nineteen wrong keys leave the address unblocked, and the right key still passes.
            // That success does not reset the count: the next wrong key, the twentieth, blocks the
            // address.
            for (int i = 0; i < 19; i++) Assert.False(ADUsersController.KeyOk("wrong", ip));
            Assert.False(ADUsersController.KeyBlocked(ip));
            Assert.True(ADUsersController.KeyOk(Env.Key, ip));
            Assert.False(ADUsersController.KeyOk("wrong", ip));
            Assert.True(ADUsersController.KeyBlocked(ip));
            string json;
            // Once the address is blocked, even the right key gets 429 from GetControlJson and
            // Hatali Parametre from GetAllUsers, while another address is unaffected.
            Assert.Equal(429, ADUsersController.GetControlJson(Env.Key, new ADUsersController.SteamData { User = "alice", Pass = "Alice-Pass1" }, ip, out json));
            Assert.Equal("Hatali Parametre", new ADUsersController().GetAllUsers(Env.Key, ip));
            Assert.True(ADUsersController.KeyOk(Env.Key, "198.51.100.21"));
        }

        [Fact]
        public void LoginResultChecksTheFlagsInOrder()
        {
            // Passing now makes every date comparison fixed; each case below sets a flag that is
            // also matched by a later case, to prove the order of the checks.
            var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime past = now.AddDays(-1), future = now.AddDays(1);
            Assert.Equal("OK", ADUsersController.LoginResult(true, 0x2, 0x10, past, 0, now));
            // 0x202 carries the 0x2 bit, so DISABLED wins although the third argument's 0x10 would
            // give LOCKED; 0x800010 gives LOCKED ahead of its 0x800000 bit.
            Assert.Equal("DISABLED", ADUsersController.LoginResult(false, 0x202, 0x10, past, 0, now));
            Assert.Equal("LOCKED", ADUsersController.LoginResult(false, 0x200, 0x800010, past, 0, now));
            // A past fourth argument gives EXPIRED ahead of the 0x800000 bit; with a future date
            // and a fifth argument of 1, that bit gives PWEXPIRED.
            Assert.Equal("EXPIRED", ADUsersController.LoginResult(false, 0x200, 0x800000, past, 0, now));
            Assert.Equal("PWEXPIRED", ADUsersController.LoginResult(false, 0x200, 0x800000, future, 1, now));
            // With neither bit set, a null date and a fifth argument of 0 still give PWEXPIRED,
            // while a future date and a null fifth argument fall through to BADPASS.
            Assert.Equal("PWEXPIRED", ADUsersController.LoginResult(false, 0x200, 0, null, 0, now));
            Assert.Equal("BADPASS", ADUsersController.LoginResult(false, 0x200, 0, future, null, now));
        }

        [Fact]
        public void LoginNameStripsOnlyTheAgentsDomain()
        {
            Assert.Equal("alice", ADUsersController.LoginName("alice", "CORP", "corp.example"));
            Assert.Equal("alice@corp.example", ADUsersController.LoginName("alice@corp.example", "CORP", "corp.example"));
            Assert.Equal("alice", ADUsersController.LoginName("corp\\alice", "CORP", "corp.example"));
            Assert.Equal("alice", ADUsersController.LoginName("CORP.EXAMPLE\\alice", "CORP", "corp.example"));
            Assert.Null(ADUsersController.LoginName("OTHER\\alice", "CORP", "corp.example"));
            Assert.Null(ADUsersController.LoginName("CORP\\", "CORP", "corp.example"));
        }
    }
}
