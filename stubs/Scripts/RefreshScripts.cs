// Stand-in for the product's refresh scripts: one program, copied into the install folder's
// scripts/ as all_users.exe, all_groups.exe, group_members.exe, active_users.exe and
// logs_groups.exe; its own file name says which file it refreshes. It reads the directory through
// the domain-controller stand-in's DirectorySearcher (DC_LDIF), writes its file into the service's
// temp folder in windows-1254, stores the file's SHA-256 (uppercase hex) under
// HKLM\SOFTWARE\ObvelorSSO and sets the file's *_up.txt flag to 1 when the content changed since
// the last run, else 0. Active sessions, which Windows reads from the domain controller's logon
// events, come from the file named by DC_SESSIONS, "SAM IP" a line.
// Copied as server_rule.exe it stands in for the Windows firewall rule: there is no Windows
// firewall here, so it does nothing and exits 0.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class RefreshScripts
{
    static int Main()
    {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
        switch (name)
        {
            case "server_rule": return 0;
            case "all_users": Write("allusers.txt", "allusers_up.txt", "auhash", Lines(Users().Select(u => u.Key))); return 0;
            case "all_groups": Write("allgroups.txt", "allgroups_up.txt", "aghash", Lines(Groups().Select(g => g.Value))); return 0;
            case "group_members":
                Write("group_members.txt", "group_members_up.txt", "gmhash", Lines(Groups().Select(g => g.Value + ":" +
                    string.Join(",", Find("(memberOf=" + g.Key + ")", "sAMAccountName").Select(r => (string)r.Properties["sAMAccountName"][0]).OrderBy(s => s, StringComparer.OrdinalIgnoreCase)))));
                return 0;
            case "active_users":
                Write("output.txt", "output_up.txt", "uhash", string.Join("&", Sessions().Select(s => s[0] + "*" + s[1])));
                return 0;
            case "logs_groups":
                Dictionary<string, List<string>> users = Users();
                Dictionary<string, string> groups = Groups().ToDictionary(g => g.Key, g => g.Value, StringComparer.OrdinalIgnoreCase);
                Write("output_groups.txt", "output_groups_up.txt", "ghash", string.Join("&", Sessions().Select(s =>
                {
                    List<string> memberOf;
                    users.TryGetValue(s[0], out memberOf);
                    return s[0] + "*" + string.Join(",", (memberOf ?? new List<string>()).Where(groups.ContainsKey).Select(dn => groups[dn]));
                })));
                return 0;
            default:
                Console.Error.WriteLine("unknown refresh script: " + name);
                return 1;
        }
    }

    static string Lines(IEnumerable<string> lines) { return string.Concat(lines.Select(l => l + "\r\n")); }

    static IEnumerable<SearchResult> Find(string filter, params string[] properties)
    {
        using (var root = new DirectoryEntry("LDAP://RootDSE"))
        using (var domain = new DirectoryEntry("LDAP://" + root.Properties["defaultNamingContext"].Value))
        using (var searcher = new DirectorySearcher(domain, filter, properties, SearchScope.Subtree))
        using (var results = searcher.FindAll())
            return results.Cast<SearchResult>().ToList();
    }

    // sAMAccountName -> memberOf DNs of every user account, sorted.
    static Dictionary<string, List<string>> Users()
    {
        return Find("(&(objectCategory=person)(objectClass=user))", "sAMAccountName", "memberOf")
            .OrderBy(r => (string)r.Properties["sAMAccountName"][0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(r => (string)r.Properties["sAMAccountName"][0], r => r.Properties["memberOf"].Cast<string>().ToList(), StringComparer.OrdinalIgnoreCase);
    }

    // DN -> name of every group, sorted by name.
    static IEnumerable<KeyValuePair<string, string>> Groups()
    {
        return Find("(objectCategory=group)", "distinguishedName", "name")
            .Select(r => new KeyValuePair<string, string>((string)r.Properties["distinguishedName"][0], (string)r.Properties["name"][0]))
            .OrderBy(g => g.Value, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // [SAM, IP] of every active session.
    static IEnumerable<string[]> Sessions()
    {
        string path = Environment.GetEnvironmentVariable("DC_SESSIONS");
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("DC_SESSIONS is not set");
        return File.ReadAllLines(path).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 2).ToList();
    }

    // Mono loads a key's file whole, and one met while another process rewrites it reads as an
    // empty key; such a read is tried again.
    static string StoredHash(string hashName)
    {
        for (int tries = 0; ; tries++)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(@"SOFTWARE\ObvelorSSO"))
                if (key == null || key.ValueCount > 0 || tries == 50) return key == null ? null : key.GetValue(hashName) as string;
            Thread.Sleep(20);
        }
    }

    static void Write(string file, string flag, string hashName, string content)
    {
        string temp = (Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath()).Replace("\\", "/");
        string dir = temp.TrimEnd('/') + "/ObvelorSSO/";
        Directory.CreateDirectory(dir);
        byte[] bytes = Encoding.GetEncoding(1254).GetBytes(content);
        string hash;
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        // Mono's registry rewrites a key's whole file on every write, so the scripts, started
        // together, take turns; a lock left by a killed run is broken after ten seconds.
        string lockFile = dir + "registry.lock";
        while (true)
        {
            try { using (File.Open(lockFile, FileMode.CreateNew)) break; }
            catch (IOException)
            {
                if (File.Exists(lockFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(lockFile) > TimeSpan.FromSeconds(10)) File.Delete(lockFile);
                Thread.Sleep(20);
            }
        }
        try
        {
            // The service writes its own values under the same key, so the key is held open only
            // to read the stored hash and, when it changed, to set the new one.
            bool changed = hash != StoredHash(hashName);
            File.WriteAllBytes(dir + file, bytes);
            File.WriteAllText(dir + flag, changed ? "1" : "0");
            if (changed)
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.CreateSubKey(@"SOFTWARE\ObvelorSSO"))
                    key.SetValue(hashName, hash);
        }
        finally { File.Delete(lockFile); }
    }
}
