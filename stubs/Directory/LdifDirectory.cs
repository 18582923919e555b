// Stand-in for a domain controller: the directory is read from the LDIF file (RFC 2849) named by
// the environment variable DC_LDIF. "attr:: base64" values are binary (byte[]), others strings.
// Filters (&, |, !, equality, presence), scopes and msDS-User-Account-Control-Computed work as
// Active Directory answers them; userPassword holds each account's password.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    internal sealed class LdifEntry
    {
        public string Dn;
        public readonly Dictionary<string, List<object>> Attributes =
            new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Values(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }

        public string Text(string name) { return Values(name).FirstOrDefault() as string; }

        public long? Long(string name)
        {
            string text = Text(name);
            return text == null ? (long?)null : long.Parse(text);
        }
    }

    internal sealed class LdifDirectory
    {
        const long Locked = 0x10, PasswordExpired = 0x800000;
        static readonly object CacheLock = new object();
        static LdifDirectory _cached;
        static string _cachedPath;
        static DateTime _cachedStamp;

        readonly Dictionary<string, LdifEntry> _byDn = new Dictionary<string, LdifEntry>(StringComparer.OrdinalIgnoreCase);
        public string DomainDn, DomainDns, NetBios;

        /// <summary>The directory as the LDIF file holds it now; re-read when the file changes.</summary>
        public static LdifDirectory Load()
        {
            string path = Environment.GetEnvironmentVariable("DC_LDIF");
            if (string.IsNullOrEmpty(path)) throw new COMException("The server is not operational. (DC_LDIF is not set)", unchecked((int)0x8007203A));
            if (!File.Exists(path)) throw new COMException("The server is not operational. (" + path + " not found)", unchecked((int)0x8007203A));
            lock (CacheLock)
            {
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (_cached == null || _cachedPath != path || _cachedStamp != stamp)
                {
                    _cached = new LdifDirectory(File.ReadAllLines(path, Encoding.UTF8));
                    _cachedPath = path;
                    _cachedStamp = stamp;
                }
                return _cached;
            }
        }

        LdifDirectory(string[] lines)
        {
            LdifEntry entry = null;
            string pending = null;
            // One extra blank line ends the last record.
            foreach (string line in lines.Concat(new[] { "" }))
            {
                if (line.StartsWith(" ")) { pending += line.Substring(1); continue; }   // folded line
                if (pending != null) entry = Add(entry, pending);
                pending = null;
                if (line.StartsWith("#")) continue;
                if (line.Trim() == "")
                {
                    if (entry != null) _byDn[entry.Dn] = entry;
                    entry = null;
                }
                else pending = line;
            }
            LdifEntry root = Find("");
            DomainDn = root == null ? null : root.Text("defaultNamingContext");
            LdifEntry crossRef = root == null ? null : Search(Find("CN=Partitions," + root.Text("configurationNamingContext")),
                SearchScope.OneLevel, e => e.Values("objectClass").OfType<string>().Contains("crossRef", StringComparer.OrdinalIgnoreCase) &&
                    string.Equals(e.Text("nCName"), DomainDn, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            DomainDns = crossRef == null ? null : crossRef.Text("dnsRoot");
            NetBios = crossRef == null ? null : crossRef.Text("nETBIOSName");
        }

        LdifEntry Add(LdifEntry entry, string line)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) throw new FormatException("LDIF line without an attribute: " + line);
            string name = line.Substring(0, colon).Split(';')[0];
            bool binary = line.Length > colon + 1 && line[colon + 1] == ':';
            string text = line.Substring(colon + (binary ? 2 : 1)).TrimStart(' ');
            object value = binary ? (object)Convert.FromBase64String(text) : text;
            if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                return new LdifEntry { Dn = binary ? Encoding.UTF8.GetString((byte[])value) : text };
            if (name.Equals("version", StringComparison.OrdinalIgnoreCase) && entry == null) return null;
            if (entry == null) throw new FormatException("LDIF attribute before its dn: " + line);
            if (!entry.Attributes.ContainsKey(name)) entry.Attributes[name] = new List<object>();
            entry.Attributes[name].Add(value);
            return entry;
        }

        public LdifEntry Find(string dn) { LdifEntry e; return _byDn.TryGetValue(dn.Trim(), out e) ? e : null; }

        /// <summary>The entry at an ADSI path: "LDAP://RootDSE" or "LDAP://DN"; throws as ADSI does for an unknown DN.</summary>
        public LdifEntry Bind(string path)
        {
            string dn = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            LdifEntry entry = Find(dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase) ? "" : dn);
            if (entry == null) throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            return entry;
        }

        public IEnumerable<LdifEntry> Search(LdifEntry root, SearchScope scope, Func<LdifEntry, bool> filter)
        {
            if (root == null) return Enumerable.Empty<LdifEntry>();
            return _byDn.Values.Where(e =>
                scope == SearchScope.Base ? e == root
                : scope == SearchScope.OneLevel ? Parent(e.Dn).Equals(root.Dn, StringComparison.OrdinalIgnoreCase)
                : root.Dn == "" ? e.Dn == "" : e.Dn.Equals(root.Dn, StringComparison.OrdinalIgnoreCase) ||
                    e.Dn.EndsWith("," + root.Dn, StringComparison.OrdinalIgnoreCase)).Where(filter);
        }

        /// <summary>
        /// Splits at the first comma even when it is escaped, so CN=Doe\, John,OU=Staff gets "
        /// John,OU=Staff" as its parent. Active Directory honours the escape and gives OU=Staff.
        /// </summary>
        static string Parent(string dn) { int comma = dn.IndexOf(','); return comma < 0 ? "" : dn.Substring(comma + 1); }

        /// <summary>The values the directory returns for an attribute, constructed ones included.</summary>
        public List<object> Values(LdifEntry e, string name)
        {
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) && e.Dn != "") return new List<object> { e.Dn };
            if (name.Equals("msDS-User-Account-Control-Computed", StringComparison.OrdinalIgnoreCase) && IsUser(e))
                return new List<object> { Computed(e, DateTime.UtcNow).ToString() };
            return e.Values(name);
        }

        public static bool IsUser(LdifEntry e) { return e.Values("objectClass").OfType<string>().Contains("user", StringComparer.OrdinalIgnoreCase); }

        // Lockout while lockoutTime + |lockoutDuration| is ahead (a duration of 0 locks until an
        // administrator unlocks); password expired once pwdLastSet + |maxPwdAge| is past (a
        // maxPwdAge of 0 or none never expires).
        public long Computed(LdifEntry user, DateTime nowUtc)
        {
            LdifEntry domain = Find(DomainDn ?? "");
            long now = nowUtc.ToFileTimeUtc(), flags = 0;
            long lockoutTime = user.Long("lockoutTime") ?? 0;
            long duration = Math.Abs(domain == null ? 0 : domain.Long("lockoutDuration") ?? 0);
            if (lockoutTime > 0 && (duration == 0 || lockoutTime + duration > now)) flags |= Locked;
            long maxAge = Math.Abs(domain == null ? 0 : domain.Long("maxPwdAge") ?? 0);
            long? pwdLastSet = user.Long("pwdLastSet");
            if (maxAge != 0 && pwdLastSet != null && pwdLastSet + maxAge < now) flags |= PasswordExpired;
            return flags;
        }

        /// <summary>True when the name is the directory's DNS or NetBIOS domain name.</summary>
        public bool IsDomain(string name)
        {
            return string.Equals(name, DomainDns, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, NetBios, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A user account by sAMAccountName, DOMAIN\sam or userPrincipalName.</summary>
        public LdifEntry FindUser(string login)
        {
            int slash = login.IndexOf('\\');
            if (slash >= 0 && !IsDomain(login.Substring(0, slash))) return null;
            string attribute = slash < 0 && login.Contains("@") ? "userPrincipalName" : "sAMAccountName";
            string value = login.Substring(slash + 1);
            return _byDn.Values.FirstOrDefault(e => IsUser(e) &&
                e.Values(attribute).OfType<string>().Contains(value, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>A logon as a domain controller grants it: the right password on an account that is
        /// enabled, not locked, not expired and has no password change pending.</summary>
        public bool Logon(string login, string password)
        {
            LdifEntry user = FindUser(login);
            // Compares with a readable userPassword attribute of the LDIF entry, unlike a domain
            // controller, which checks the password against its stored credential data.
            if (user == null || user.Text("userPassword") != password) return false;
            DateTime now = DateTime.UtcNow;
            long expires = user.Long("accountExpires") ?? 0;
            bool expired = expires > 0 && expires < long.MaxValue && expires < now.ToFileTimeUtc();
            return ((user.Long("userAccountControl") ?? 0) & 0x2) == 0 && !expired &&
                (Computed(user, now) & (Locked | PasswordExpired)) == 0 && user.Long("pwdLastSet") != 0;
        }

        /// <summary>RFC 4515 filters as this code writes them: &amp;, |, !, equality and presence.</summary>
        public Func<LdifEntry, bool> Filter(string filter)
        {
            int i = 0;
            Func<LdifEntry, bool> parsed = Parse(filter.Trim(), ref i);
            if (i != filter.Trim().Length) throw new ArgumentException("The search filter is invalid: " + filter);
            return parsed;
        }

        Func<LdifEntry, bool> Parse(string f, ref int i)
        {
            if (i >= f.Length || f[i] != '(') throw new ArgumentException("The search filter is invalid: " + f);
            i++;
            Func<LdifEntry, bool> result;
            if (f[i] == '&' || f[i] == '|' || f[i] == '!')
            {
                char op = f[i++];
                var parts = new List<Func<LdifEntry, bool>>();
                while (i < f.Length && f[i] == '(') parts.Add(Parse(f, ref i));
                if (parts.Count == 0 || (op == '!' && parts.Count != 1)) throw new ArgumentException("The search filter is invalid: " + f);
                if (op == '&') result = e => parts.All(p => p(e));
                else if (op == '|') result = e => parts.Any(p => p(e));
                else result = e => !parts[0](e);
            }
            else
            {
                int end = f.IndexOf(')', i), eq = f.IndexOf('=', i);
                if (end < 0 || eq < 0 || eq > end) throw new ArgumentException("The search filter is invalid: " + f);
                string name = f.Substring(i, eq - i), value = f.Substring(eq + 1, end - eq - 1);
                i = end;
                // Only a lone * is a presence test. A value such as smi* is compared literally,
                // and escapes such as \2a are not decoded, whereas a directory server treats the
                // first as a substring match and decodes the escape. Operators other than = are
                // not recognised.
                if (value == "*") result = e => Values(e, name).Count > 0;
                else result = e => Values(e, name).OfType<string>().Any(v => Matches(name, v, value));
            }
            if (i >= f.Length || f[i] != ')') throw new ArgumentException("The search filter is invalid: " + f);
            i++;
            return result;
        }

        // objectCategory holds a schema DN; AD matches its short name (CN=Person,... for "person").
        static bool Matches(string name, string held, string wanted)
        {
            if (held.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return true;
            return name.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) &&
                held.Split(',')[0].Equals("CN=" + wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
