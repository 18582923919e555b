using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using SyvoRio.Properties;

namespace SyvoRio.API
{
    /// <summary>
    /// Answers are served from the snapshot files (output.txt, allusers.txt, ... under
    /// %Temp%\ObvelorSSO), each checked against the SHA-256 stored in the registry
    /// before it is returned. Login-supplied passwords and keys are never logged.
    /// </summary>
    public class ADUsersController
    {
        /// <summary>20 wrong keys per 15 minutes from one address block that address.</summary>
        static readonly FailureLimiter KeyFailures = new FailureLimiter(20, TimeSpan.FromMinutes(15));

        /// <summary>Wrong passwords backed off per (ip, domain, user).</summary>
        static readonly FailureLimiter LoginFailures = new FailureLimiter(5, TimeSpan.FromMinutes(15));

        /// <summary>
        /// An empty ip skips throttling. A blocked address is refused even with the right key. Only
        /// wrong keys are counted.
        /// </summary>
        internal static bool KeyOk(string key, string ip)
        {
            bool ok = Common.KeyEquals(Properties.Settings.Default.directoryKey, key);
            if (ip == "") return ok;   // local engine/test, not a client
            if (KeyFailures.IsBlocked(ip, DateTime.UtcNow)) return false;
            if (ok) return true;
            KeyFailures.Fail(ip, DateTime.UtcNow);
            // Blocked addresses return at the check above, so this message is logged once, on the
            // failure that reaches the limit.
            if (KeyFailures.IsBlocked(ip, DateTime.UtcNow)) Common.Log("Too many wrong API keys from " + ip + "; blocked for 15 minutes");
            return false;
        }

        /// <summary>True only for an already-blocked address.</summary>
        internal static bool KeyBlocked(string ip)
        {
            // Only checks the block; it never counts a failure.
            return ip != "" && KeyFailures.IsBlocked(ip, DateTime.UtcNow);
        }

        /// <summary>Machine-wide %Temp% plus ObvelorSSO/, forward slashes.</summary>
        internal static string TempDir()
        {
            // Uses the machine-level Temp, not the service account's own value. For example,
            // C:\Windows\Temp becomes C:/Windows/Temp/ObvelorSSO/. Where there is none (Mono on
            // Linux), the process's temp folder.
            string temp = (Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath()).Replace("\\", "/");
            return (temp.EndsWith("/") ? temp : temp + "/") + "ObvelorSSO/";
        }

        /// <summary>Returns a snapshot file only when it still matches the hash stored
        /// in the registry under <paramref name="regName"/>.</summary>
        private static string ServeHashed(string key, string ip, string file, string regName, string mismatchReply)
        {
            // The key is checked before any file is touched.
            if (!KeyOk(key, ip)) return "Hatali Parametre";
            try
            {
                string path = TempDir() + file;
                // The comparison is case-sensitive, so the registry must hold uppercase hex. A
                // mismatch returns mismatchReply, never the file.
                return Common.Sha256Hex(path).ToUpper() == Common.RegValue(regName)
                    ? Common.ReadText(path)
                    : mismatchReply;
            }
            catch (Exception ex)
            {
                Common.Log("Error: " + ex);
                return "Hata";
            }
        }

        public string GetActiveUsers(string key, string ip)
        {
            return ServeHashed(key, ip, "output.txt", "uhash", "Hatali Dosya");
        }

        public string GetAllUsers(string key, string ip)
        {
            return ServeHashed(key, ip, "allusers.txt", "auhash", "Hatali Dosya");
        }

        public string GetAllGroups(string key, string ip)
        {
            return ServeHashed(key, ip, "allgroups.txt", "aghash", "Hatali Dosya");
        }

        public string GetGroups(string key, string ip)
        {
            return ServeHashed(key, ip, "output_groups.txt", "ghash", "Hatali Dosya");
        }

        public string GetGroupMembers(string key, string ip)
        {
            // On a mismatch this endpoint gives the same reply as an exception.
            return ServeHashed(key, ip, "group_members.txt", "gmhash", "Hata");
        }

        // name: activeusers | allusers | allgroups | groups | groupmembers
        public string GetUpdate(string key, string name, string ip)
        {
            if (!KeyOk(key, ip)) return "Hatali Parametre";
            string updateFile, dataFile, regName;
            switch (name)
            {
                case "allusers": updateFile = "allusers_up.txt"; dataFile = "allusers.txt"; regName = "auhash"; break;
                case "allgroups": updateFile = "allgroups_up.txt"; dataFile = "allgroups.txt"; regName = "aghash"; break;
                case "groupmembers": updateFile = "group_members_up.txt"; dataFile = "group_members.txt"; regName = "gmhash"; break;
                case "activeusers": updateFile = "output_up.txt"; dataFile = "output.txt"; regName = "uhash"; break;
                case "groups": updateFile = "output_groups_up.txt"; dataFile = "output_groups.txt"; regName = "ghash"; break;
                // An unknown name gets the same reply as a wrong key.
                default: return "Hatali Parametre";
            }
            try
            {
                string dir = TempDir();
                // The flag file must hold exactly "1" after trimming. Anything else yields
                // NOCHANGE. The data file is served only while it matches its stored hash.
                return Common.ReadText(dir + updateFile).Trim() == "1"
                    ? ReadVerified(dataFile, regName, out _)
                    : "NOCHANGE";
            }
            catch (Exception ex)
            {
                Common.Log("Error: " + ex);
                return "hata";
            }
        }

        /// <summary>Login credentials a caller submits.</summary>
        public class SteamData
        {
            /// <summary>The submitting user's own AD login name.</summary>
            public string User { get; set; }
            /// <summary>That user's own AD password; never logged.</summary>
            public string Pass { get; set; }
            /// <summary>NetBIOS or DNS domain name.</summary>
            public string Domain { get; set; }
        }

        /// <summary>Status for the HTTP layer: 200 (body always JSON), 400, 401, 429,
        /// or 503 for a temporary AD fault (retryable, unlike a wrong password).</summary>
        internal static int GetControlJson(string key, SteamData data, string ip, out string json)
        {
            json = null;
            // The block is checked before the key, so a blocked address gets 429 rather than 401
            // and is not counted again.
            if (KeyBlocked(ip)) { json = AdSnapshot.ErrorJson("too many wrong keys from this address, try again in 15 minutes"); return 429; }
            if (!KeyOk(key, ip)) { json = AdSnapshot.ErrorJson("wrong key"); return 401; }
            // A null Domain is allowed and lets PrincipalContext use the machine's own domain. An
            // empty string is rejected, so an empty domain segment in loginKey only ever means the
            // domain was omitted.
            if (data == null || string.IsNullOrEmpty(data.User) || string.IsNullOrEmpty(data.Pass) || data.Domain == "")
            {
                json = AdSnapshot.ErrorJson("User and Pass are required (Domain may be omitted, not empty)"); return 400;
            }
            // Lowercasing makes case variants share one counter, for example "ip|corp|jdoe".
            string loginKey = ip + "|" + (data.Domain ?? "").ToLowerInvariant() + "|" + data.User.ToLowerInvariant();
            // Blocked logins are refused before any domain controller is contacted.
            if (LoginFailures.IsBlocked(loginKey, DateTime.UtcNow))
            {
                json = AdSnapshot.ErrorJson("too many wrong passwords for this user, try again in 15 minutes"); return 429;
            }

            string result, sam = null, guid = null;
            List<string> groups = new List<string>();
            try
            {
                AdSnapshot adGlobal = AdSnapshot.Get();
                string localName = LoginName(data.User, adGlobal.DomainNetBios, adGlobal.DomainDns);
                using (var pc = new PrincipalContext(ContextType.Domain, data.Domain))
                {
                    // A null localName (foreign domain prefix or empty user part) leaves valid
                    // false and up null. That yields NOUSER and counts as a failure.
                    bool valid = localName != null && pc.ValidateCredentials(localName, data.Pass);
                    // The account is looked up even after a wrong password, so the reply can
                    // report DISABLED, LOCKED, EXPIRED or PWEXPIRED.
                    using (var up = localName == null ? null : FindLoginAccount(pc, localName))
                    {
                    if (up == null)
                    {
                        // A wrong password is the expected, throttled answer even when the
                        // name does not exist. A valid login that fails to resolve is an
                        // AD fault and must say so rather than masquerade as one typo.
                        if (valid) throw new InvalidOperationException("credentials accepted but no user object found for '" + data.User + "'");
                        result = "NOUSER";
                    }
                    else
                    {
                        SearchResult sr = new DirectorySearcher(
                            (DirectoryEntry)up.GetUnderlyingObject(), "(objectClass=*)",
                            new[] { "sAMAccountName", "objectGUID", "objectSid", "primaryGroupID", "memberOf",
                                "distinguishedName", "userAccountControl", "msDS-User-Account-Control-Computed",
                                "accountExpires", "pwdLastSet" },
                            SearchScope.Base).FindOne();
                        if (sr == null)
                            throw new InvalidOperationException("user object for '" + data.User + "' could not be read");
                        sam = (string)sr.Properties["sAMAccountName"][0];
                        guid = new Guid((byte[])sr.Properties["objectGUID"][0]).ToString();
                        // The trailing "-" keeps a domain SID S-1-5-21-1-2-3 from matching users
                        // of S-1-5-21-1-2-30.
                        if (!AdSnapshot.Sid((byte[])sr.Properties["objectSid"][0]).StartsWith(adGlobal.DomainSid + "-", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("user '" + sam + "' is not in the agent's domain");
                        // Missing flag attributes count as 0. A missing pwdLastSet stays null and
                        // so is not read as a forced password change.
                        result = LoginResult(valid,
                            AdSnapshot.Long(sr, "userAccountControl") ?? 0,
                            AdSnapshot.Long(sr, "msDS-User-Account-Control-Computed") ?? 0,
                            AdSnapshot.FileTimeOrNever(AdSnapshot.Long(sr, "accountExpires")),
                            AdSnapshot.Long(sr, "pwdLastSet"),
                            DateTime.UtcNow);
                        // The primary group is not listed in memberOf, so it is passed separately
                        // as domain SID plus "-" plus primaryGroupID.
                        if (result == "OK")
                            groups = adGlobal.GroupGuidsOf(AdSnapshot.Strings(sr, "memberOf"),
                                sr.Properties["primaryGroupID"].Count > 0 ? adGlobal.DomainSid + "-" + sr.Properties["primaryGroupID"][0] : null);
                    }
                    }
                }
            }
            catch (Exception ex)
            {
                // A fault returns 503 without touching the failure counter, so outages never lock
                // users out.
                Common.Log("AD login check failed: " + ex);
                json = AdSnapshot.ErrorJson("AD login check failed: " + ex.Message);
                return 503;   // a temporary AD fault, not a wrong password or typo
            }

            // Only BADPASS and NOUSER count toward the lockout. DISABLED, LOCKED, EXPIRED and
            // PWEXPIRED leave the counter as it is.
            if (result == "OK") LoginFailures.Reset(loginKey);
            else if (result == "BADPASS" || result == "NOUSER")
            {
                LoginFailures.Fail(loginKey, DateTime.UtcNow);
                // CR and LF are stripped because loginKey contains the caller-supplied user and
                // domain.
                if (LoginFailures.IsBlocked(loginKey, DateTime.UtcNow))
                    Common.Log("Too many wrong passwords for " + loginKey.Replace("\r", "").Replace("\n", "") + "; blocked for 15 minutes");
            }
            // sam and guid stay null and groups stays empty unless an account was read and the
            // result is OK.
            json = "{\"ok\":true,\"schema\":1,\"result\":" + AdSnapshot.J(result) + ",\"sam\":" + AdSnapshot.J(sam) +
                ",\"guid\":" + AdSnapshot.J(guid) + ",\"groups\":[" + string.Join(",", groups.Select(AdSnapshot.J)) + "]}";
            return 200;
        }

        /// <summary>Finds the account by sAMAccountName (also for DOMAIN\user) or by
        /// UserPrincipalName (user@domain).</summary>
        static UserPrincipal FindLoginAccount(PrincipalContext pc, string login)
        {
            // Callers in this class pass LoginName's result, which has no backslash, so the first
            // branch applies only to other callers.
            int slash = login.IndexOf('\\');
            if (slash >= 0) return UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, login.Substring(slash + 1));
            if (login.Contains("@")) return UserPrincipal.FindByIdentity(pc, IdentityType.UserPrincipalName, login);
            return UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, login);
        }

        /// <summary>The login without its domain prefix, or null when a "DOMAIN\user"
        /// login names a domain other than the agent's NetBIOS/DNS name or has no
        /// user part. Logins without a backslash are returned unchanged.</summary>
        internal static string LoginName(string login, string netBios, string dns)
        {
            int slash = login.IndexOf('\\');
            if (slash < 0) return login;
            string domain = login.Substring(0, slash), sam = login.Substring(slash + 1);
            if (sam == "") return null;   // "CORP\": nothing to resolve
            if (!string.Equals(domain, netBios, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(domain, dns, StringComparison.OrdinalIgnoreCase)) return null;
            return sam;
        }

        /// <summary>Classifies a login from the account's flags, checked in a fixed
        /// order. Pure, so the decisions are testable.</summary>
        internal static string LoginResult(bool valid, long userAccountControl, long computedUac, DateTime? expires, long? pwdLastSet, DateTime nowUtc)
        {
            // A successful validation wins over every flag. Otherwise the first matching check
            // decides, so a disabled account that is also locked reports DISABLED.
            if (valid) return "OK";
            const int DISABLED = 0x2, PASSWORD_EXPIRED = 0x800000, LOCKED = 0x10;
            if ((userAccountControl & DISABLED) != 0) return "DISABLED";
            if ((computedUac & LOCKED) != 0) return "LOCKED";
            if (expires != null && expires.Value < nowUtc) return "EXPIRED";
            // A pwdLastSet of 0 means the password must be changed at next logon.
            if ((computedUac & PASSWORD_EXPIRED) != 0 || pwdLastSet == 0) return "PWEXPIRED";
            return "BADPASS";
        }

        /// <summary>Verifies one snapshot file against its stored hash before any read.</summary>
        internal static string ReadVerified(string file, string regName, out DateTime writtenUtc)
        {
            string path = TempDir() + file;
            // Throws rather than returning a reply, so callers must handle InvalidDataException.
            if (Common.Sha256Hex(path).ToUpper() != Common.RegValue(regName))
                throw new InvalidDataException(file + " does not match its hash " + regName + " (being rewritten?)");
            writtenUtc = File.GetLastWriteTimeUtc(path);
            return Common.ReadText(path);
        }

        // Legacy form, answers True or False.
        public string GetControl(string key, SteamData data, string ip)
        {
            // A null Domain passes this check. The user name is passed to ValidateCredentials
            // unchanged, including any DOMAIN\ prefix.
            if (data == null || string.IsNullOrEmpty(data.User) || string.IsNullOrEmpty(data.Pass) || data.Domain == "" || !KeyOk(key, ip))
                return "Hatali Parametre";
            string loginKey = ip + "|" + (data.Domain ?? "").ToLowerInvariant() + "|" + data.User.ToLowerInvariant();
            // A blocked login answers False, the same as a wrong password.
            if (LoginFailures.IsBlocked(loginKey, DateTime.UtcNow))
                return Boolean.FalseString;
            bool valid = false;
            try
            {
                using (var pc = new PrincipalContext(ContextType.Domain, data.Domain))
                    valid = pc.ValidateCredentials(data.User, data.Pass);
                // Reset and Fail sit inside the try, so an exception from ValidateCredentials
                // leaves the counter unchanged and answers False.
                if (valid) LoginFailures.Reset(loginKey);
                else
                {
                    LoginFailures.Fail(loginKey, DateTime.UtcNow);
                    if (LoginFailures.IsBlocked(loginKey, DateTime.UtcNow))
                        Common.Log("Too many wrong passwords for " + loginKey.Replace("\r", "").Replace("\n", "") + "; blocked for 15 minutes");
                }
            }
            catch (Exception ex)
            {
                Common.Log("Error: " + ex);
            }
            return valid.ToString();
        }

    }
}
