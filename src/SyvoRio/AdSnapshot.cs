/*
 * Reads the Active Directory domain over LDAP into an in-memory snapshot of groups, users and
 * enabled-user membership, and renders it as JSON for API clients. Get hands out one cached
 * instance and rebuilds it under a lock once it is 60 seconds old. Read runs four searches in
 * order: domain naming, domain SID and lockout policy, groups, then users, whose primary group SID
 * depends on the domain SID found earlier. Group nesting is resolved by a breadth-first walk over
 * memberOf DNs, and all JSON writers share one envelope carrying timestamp and counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Globalization;

namespace SyvoRio
{
    // Active Directory snapshot for the API. Built from LDAP into memory, never
    // written to disk, and shared by every request: at most one new LDAP read
    // per refresh window, with all readers sharing the result.
    internal sealed class AdSnapshot
    {
        internal sealed class Group
        {
            public string Guid, Sid, Name, Sam, Dn;
            public List<string> MemberOf = new List<string>();   // DNs this group is a member of
        }

        internal sealed class User
        {
            public string Sam, Upn, Guid, PrimaryGroupSid;
            public bool Enabled, Locked;
            public DateTime? Expires;
            public List<string> MemberOf = new List<string>();   // DNs
        }

        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);
        private static readonly object ReadLock = new object();
        private static AdSnapshot _cached;

        public DateTime GeneratedAt;
        public string DomainSid, DomainDns, DomainNetBios;
        public List<Group> Groups;          // sorted by Name
        public List<User> Users;            // sorted by Sam
        /// <summary>
        /// Members[i] holds the sorted SAM names of enabled users in Groups[i], directly or through
        /// nesting, so it is only meaningful against the Groups list it was built from.
        /// </summary>
        public List<string>[] Members;      // enabled users per group, index-aligned

        public static AdSnapshot Get()
        {
            // The lock covers the read, so simultaneous callers share one build
            // instead of each querying the directory.
            lock (ReadLock)
            {
                // If Read throws, _cached is left unchanged and the exception reaches the caller.
                // Because a stale snapshot still fails the age check, the next call tries again.
                if (_cached == null || DateTime.UtcNow - _cached.GeneratedAt >= MaxAge)
                    _cached = Read();
                return _cached;
            }
        }

        // Everything below is one read of the directory. userAccountControl and
        // lockoutTime are read here too, so enabled/locked can be derived from
        // the same snapshot instead of a per-user directory query.
        private static AdSnapshot Read()
        {
            var groups = new List<Group>();
            var users = new List<User>();
            string domainSid = null, domainDns = null, netBios = null;
            long lockoutDuration = 0;
            // Taken before any query, so GeneratedAt marks the start of the read, and the same
            // instant is used for every lock-out decision.
            DateTime now = DateTime.UtcNow;
            using (var root = new DirectoryEntry("LDAP://RootDSE"))
            using (var domain = new DirectoryEntry("LDAP://" + root.Properties["defaultNamingContext"].Value))
            using (var partitions = new DirectoryEntry("LDAP://CN=Partitions," + root.Properties["configurationNamingContext"].Value))
            {
                // The crossRef under CN=Partitions whose nCName is the default naming context
                // carries the domain's DNS and NetBIOS names. OneLevel searches only the direct
                // children of the Partitions container.
                Search(partitions, "(&(objectClass=crossRef)(nCName=" + root.Properties["defaultNamingContext"].Value + "))",
                    new[] { "dnsRoot", "nETBIOSName" },
                    r => { domainDns = r.Properties["dnsRoot"].Count > 0 ? (string)r.Properties["dnsRoot"][0] : null; netBios = r.Properties["nETBIOSName"].Count > 0 ? (string)r.Properties["nETBIOSName"][0] : null; },
                    SearchScope.OneLevel);

                // Base scope returns only the domain object itself. This search must run before
                // the user search, since PrimaryGroupSid is built from domainSid.
                Search(domain, "(objectClass=*)", new[] { "objectSid", "lockoutDuration" },
                    r => { domainSid = Sid((byte[])r.Properties["objectSid"][0]); lockoutDuration = Long(r, "lockoutDuration") ?? 0; }, SearchScope.Base);

                Search(domain, "(objectCategory=group)",
                    new[] { "name", "sAMAccountName", "objectGUID", "objectSid", "memberOf", "distinguishedName" },
                    r => groups.Add(new Group
                    {
                        Guid = new Guid((byte[])r.Properties["objectGUID"][0]).ToString(),
                        Sid = Sid((byte[])r.Properties["objectSid"][0]),
                        Name = (string)r.Properties["name"][0],
                        Sam = r.Properties["sAMAccountName"].Count > 0 ? (string)r.Properties["sAMAccountName"][0] : null,
                        Dn = (string)r.Properties["distinguishedName"][0],
                        MemberOf = Strings(r, "memberOf")
                    }));

                // primaryGroupID is appended to domainSid to form the primary group's SID, which
                // Closure then matches by SID. Bit 0x2 of userAccountControl marks a disabled
                // account, so Enabled holds only when that bit is clear, and a missing value
                // counts as enabled.
                Search(domain, "(&(objectCategory=person)(objectClass=user))",
                    new[] { "sAMAccountName", "userPrincipalName", "objectGUID", "primaryGroupID", "memberOf", "distinguishedName", "userAccountControl", "lockoutTime", "accountExpires" },
                    r => users.Add(new User
                    {
                        Sam = (string)r.Properties["sAMAccountName"][0],
                        Upn = r.Properties["userPrincipalName"].Count > 0 ? (string)r.Properties["userPrincipalName"][0] : null,
                        Guid = new Guid((byte[])r.Properties["objectGUID"][0]).ToString(),
                        PrimaryGroupSid = r.Properties["primaryGroupID"].Count > 0 ? domainSid + "-" + r.Properties["primaryGroupID"][0] : null,
                        Enabled = ((Long(r, "userAccountControl") ?? 0) & 0x2) == 0,
                        Locked = IsLocked(Long(r, "lockoutTime"), lockoutDuration, now),
                        Expires = FileTimeOrNever(Long(r, "accountExpires")),
                        MemberOf = Strings(r, "memberOf")
                    }));
            }

            // Both lists are sorted case-insensitively before ResolveMembers runs, so Members is
            // built in the same order as the sorted Groups and stays index-aligned with it.
            groups.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            users.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Sam, b.Sam));

            return new AdSnapshot
            {
                GeneratedAt = now, DomainSid = domainSid, DomainDns = domainDns, DomainNetBios = netBios,
                Groups = groups, Users = users, Members = ResolveMembers(groups, users)
            };
        }

        private static void Search(DirectoryEntry root, string filter, string[] props, Action<SearchResult> each, SearchScope scope = SearchScope.Subtree)
        {
            // PageSize turns on paged results, so searches larger than the server's per-query
            // limit still return every object. SizeLimit 0 sets no client-side cap.
            using (var searcher = new DirectorySearcher(root, filter, props, scope) { PageSize = 1000, SizeLimit = 0 })
            using (var results = searcher.FindAll())
                foreach (SearchResult r in results)
                    each(r);
        }

        internal static List<string> Strings(SearchResult r, string prop)
        {
            // A ranged attribute name such as memberOf;range=0-1499 means the server returned only
            // part of the values, so the read fails instead of producing a truncated list.
            foreach (string name in r.Properties.PropertyNames)
                if (name.StartsWith(prop + ";range=", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException((string)r.Properties["distinguishedName"][0] + ": more than 1500 " + prop + " values");
            return r.Properties[prop].Cast<string>().ToList();
        }

        internal static long? Long(SearchResult r, string prop)
        {
            // Values are converted with the invariant culture, and a missing attribute gives null
            // rather than 0.
            return r.Properties[prop].Count > 0
                ? Convert.ToInt64(r.Properties[prop][0], CultureInfo.InvariantCulture)
                : (long?)null;
        }

        internal static string Sid(byte[] bytes) { return new System.Security.Principal.SecurityIdentifier(bytes, 0).ToString(); }

        internal static DateTime? FileTimeOrNever(long? fileTime)
        {
            // Zero and values at or past the largest representable FILETIME mean no expiry and
            // return null. For example, accountExpires 0 gives null.
            return fileTime != null && fileTime > 0 && fileTime < DateTime.MaxValue.ToFileTimeUtc()
                ? DateTime.FromFileTimeUtc(fileTime.Value) : (DateTime?)null;
        }

        // The LDAP formula for lockoutTime vs lockoutDuration: never locked when
        // lockoutTime is missing or not positive; always locked when
        // lockoutDuration is 0 or the minimum (locked until an administrator
        // unlocks). A lockoutTime so large that adding the duration would
        // overflow counts as locked.
        internal static bool IsLocked(long? lockoutTime, long lockoutDuration, DateTime nowUtc)
        {
            if (lockoutTime == null || lockoutTime <= 0) return false;
            // Math.Abs(long.MinValue) would overflow, which is why that value is handled before
            // taking the magnitude. Example: a duration of -18,000,000,000 ticks (30 minutes)
            // keeps a user locked while the current FILETIME is below lockoutTime plus
            // 18,000,000,000.
            if (lockoutDuration == long.MinValue || lockoutDuration == 0) return true;
            long duration = Math.Abs(lockoutDuration);
            return lockoutTime > long.MaxValue - duration || nowUtc.ToFileTimeUtc() < lockoutTime + duration;
        }

        // Groups a user belongs to, directly or through nesting, as a set of
        // indexes into Groups.
        private static HashSet<int> Closure(List<Group> groups, Dictionary<string, int> byDn, Dictionary<string, int> bySid,
            IEnumerable<string> memberOf, string primaryGroupSid)
        {
            var visited = new HashSet<int>();
            var queue = new Queue<int>();
            // The visited set stops cycles and diamond-shaped nesting from looping or adding a
            // group twice. DNs of groups outside the snapshot are ignored.
            Action<int> add = i => { if (visited.Add(i)) queue.Enqueue(i); };
            foreach (string dn in memberOf) { int i; if (byDn.TryGetValue(dn, out i)) add(i); }
            // The primary group is seeded the same way as a direct membership. Example: a user
            // directly in A, where A is a member of B, yields A and then B.
            int pg; if (primaryGroupSid != null && bySid.TryGetValue(primaryGroupSid, out pg)) add(pg);
            while (queue.Count > 0)
                foreach (string dn in groups[queue.Dequeue()].MemberOf)
                { int i; if (byDn.TryGetValue(dn, out i)) add(i); }
            return visited;
        }

        private static void Index(List<Group> groups, out Dictionary<string, int> byDn, out Dictionary<string, int> bySid)
        {
            byDn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bySid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, and if two groups share a DN or SID, the later
            // index wins.
            for (int i = 0; i < groups.Count; i++) { byDn[groups[i].Dn] = i; bySid[groups[i].Sid] = i; }
        }

        internal static List<string>[] ResolveMembers(List<Group> groups, List<User> users)
        {
            Dictionary<string, int> byDn, bySid; Index(groups, out byDn, out bySid);
            var members = groups.Select(g => new List<string>()).ToArray();
            // Disabled users are left out of every member list, though they remain in Users and in
            // AllUsersJson.
            foreach (User u in users.Where(u => u.Enabled))
                foreach (int i in Closure(groups, byDn, bySid, u.MemberOf, u.PrimaryGroupSid))
                    members[i].Add(u.Sam);
            foreach (var list in members) list.Sort(StringComparer.OrdinalIgnoreCase);
            return members;
        }

        // ---- client-facing reads ----

        public List<string> GroupGuidsOf(IEnumerable<string> memberOf, string primaryGroupSid)
        {
            // Indexes are built from this snapshot's Groups on each call. The resulting GUIDs
            // include groups reached only through nesting and are returned in ordinal order.
            Dictionary<string, int> byDn, bySid; Index(Groups, out byDn, out bySid);
            return Closure(Groups, byDn, bySid, memberOf, primaryGroupSid).Select(i => Groups[i].Guid).OrderBy(g => g, StringComparer.Ordinal).ToList();
        }

        public string AllGroupsJson()
        {
            return Envelope("groups", Groups.Select(g => GroupFields(g) + "}"));
        }

        public string GroupMembersJson()
        {
            // Members[i] is paired with Groups[i] by position, which relies on the index alignment
            // set up in Read.
            return Envelope("groups", Groups.Select((g, i) => GroupFields(g) + ",\"members\":[" + string.Join(",", Members[i].Select(J)) + "]}"));
        }

        public string AllUsersJson()
        {
            // expires is an ISO UTC string, or null for accounts that never expire.
            return Envelope("users", Users.Select(u =>
                "{\"sam\":" + J(u.Sam) + ",\"upn\":" + J(u.Upn) + ",\"guid\":" + J(u.Guid) +
                ",\"enabled\":" + (u.Enabled ? "true" : "false") + ",\"locked\":" + (u.Locked ? "true" : "false") +
                ",\"expires\":" + (u.Expires == null ? "null" : J(Iso(u.Expires.Value))) + "}"));
        }

        // Active-session report enriched from this snapshot: each entry of the
        // "SAM*ip&SAM*ip" line is reported with its SAM and ip, and gains the
        // user's guid (null when the SAM is not in the AD user set). Unknown
        // sessions are reported, not filtered out.
        public string ActiveUsersJson(string content, DateTime updatedAtUtc)
        {
            var bySam = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
            foreach (User u in Users) bySam[u.Sam] = u;
            var entries = content.Trim().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(e =>
            {
                // The split is at the last '*', so everything before it is the SAM. Example:
                // u1*h1&u2 gives u1 with ip h1 and u2 with ip null.
                int sep = e.LastIndexOf('*');
                string sam = sep < 0 ? e : e.Substring(0, sep);
                string ip = sep < 0 ? null : e.Substring(sep + 1);
                User u; bool known = bySam.TryGetValue(sam, out u);
                // For a known SAM the directory's spelling is reported, since the lookup ignores
                // case.
                return "{\"sam\":" + J(known ? u.Sam : sam) + ",\"guid\":" + J(known ? u.Guid : null) + ",\"ip\":" + J(ip) + "}";
            });
            return Envelope("users", entries, ",\"updatedAt\":" + J(Iso(updatedAtUtc)));
        }

        private static string GroupFields(Group g)
        {
            return "{\"guid\":" + J(g.Guid) + ",\"sid\":" + J(g.Sid) + ",\"name\":" + J(g.Name) + ",\"sam\":" + J(g.Sam);
        }

        private string Envelope(string listName, IEnumerable<string> items, string extra = "")
        {
            // counts always cover the whole snapshot whichever list is written, and extra is
            // placed between counts and the list.
            return new System.Text.StringBuilder()
                .Append("{\"ok\":true,\"schema\":1,\"generatedAt\":").Append(J(Iso(GeneratedAt)))
                .Append(",\"counts\":{\"groups\":").Append(Groups.Count).Append(",\"users\":").Append(Users.Count).Append("}")
                .Append(extra).Append(",\"").Append(listName).Append("\":[").Append(string.Join(",", items)).Append("]}")
                .ToString();
        }

        public static string ErrorJson(string error) { return "{\"ok\":false,\"schema\":1,\"error\":" + J(error) + "}"; }
        internal static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null becomes JSON null, and other strings are escaped by ApiServer.JsonString.
        /// </summary>
        internal static string J(string s) { return s == null ? "null" : ApiServer.JsonString(s); }
    }
}
