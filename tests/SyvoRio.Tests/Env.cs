/*
 * Builds a throwaway machine for the tests under a fresh temporary folder and starts one shared
 * API server for them. The static constructor points the registry, config folder and SystemRoot at
 * that folder through environment variables, lays out the install folder with copies of the helper
 * executables, writes the key file and records its hash, and creates the folder that snapshots are
 * written to. Test classes derive from EnvTest, whose constructor calls Init so this setup has run
 * before any test body. Send starts the server lazily on a free loopback port and returns every
 * answer, error statuses included, as a fully read Reply. Parallel test runs are turned off
 * because every test shares this process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoRio.Tests
{
    /// <summary>
    /// A fully read copy of one HTTP response, so the connection is already closed when a test
    /// inspects it.
    /// </summary>
    public sealed class Reply
    {
        public int Status;
        public string ContentType;
        public byte[] Body;
        public WebHeaderCollection Headers;
        /// <summary>
        /// Always decodes as UTF-8 whatever ContentType says, so tests that expect windows-1254 or
        /// UTF-16 bodies decode Body themselves.
        /// </summary>
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
        /// <summary>
        /// DeserializeObject yields a Dictionary only for a JSON object, so the cast throws for a
        /// bare JSON string or array.
        /// </summary>
        public Dictionary<string, object> Json { get { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Text); } }
    }

    /// <summary>Every test class derives from this, so Env is set before its tests run.</summary>
    public abstract class EnvTest { protected EnvTest() { Env.Init(); } }

    /// <summary>The machine the tests run on: a temporary registry, install folder, netsh and
    /// certificate-binding folders, and the domain-controller stand-in's files; one API server over
    /// HTTP. Set before any test touches them.</summary>
    public static class Env
    {
        public const string Key = "TEST-KEY-0123456789";
        /// <summary>
        /// Unique per run, from 32 hex digits with no dashes, and ends in "/" so every other path
        /// is built by plain concatenation.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "syvorio-tests-" + Guid.NewGuid().ToString("N")) + "/";
        public static readonly string Install = Root + "install/";
        /// <summary>
        /// Trimming and then appending guarantees exactly one trailing slash on the folder holding
        /// the test assembly and its helper files.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// Each name becomes a copy of the same refresh_script.exe in the install scripts folder.
        /// </summary>
        public static readonly string[] Scripts = { "all_users", "all_groups", "group_members", "active_users", "logs_groups", "server_rule" };
        /// <summary>
        /// Lazy, so the server starts only on the first Send to a relative path; the URL ends in
        /// "/" so paths such as "api/allusers" are appended directly.
        /// </summary>
        static readonly Lazy<string> Server = new Lazy<string>(() =>
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            ApiServer.Start(url);
            return url;
        });

        /// <summary>
        /// Runs once per AppDomain. The environment variables are set first so that the registry
        /// and the netsh path resolve under Root; the File.Copy calls would throw on an existing
        /// target, and a fresh Root keeps them from finding one.
        /// </summary>
        static Env()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root + "registry");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root + "config");
            Environment.SetEnvironmentVariable("SystemRoot", Root + "Windows");
            Environment.SetEnvironmentVariable("DC_LDIF", Bin + "directory.ldif");
            Environment.SetEnvironmentVariable("DC_SESSIONS", Bin + "sessions.txt");
            Directory.CreateDirectory(Root + "Windows/System32");
            File.Copy(Bin + "netsh.exe", Root + "Windows/System32/netsh.exe");
            Directory.CreateDirectory(Install + "parameter");
            Directory.CreateDirectory(Install + "scripts");
            foreach (string script in Scripts) File.Copy(Bin + "refresh_script.exe", Install + "scripts/" + script + ".exe");
            File.Copy(Bin + "DirectoryStandIn.dll", Install + "scripts/DirectoryStandIn.dll");
            File.WriteAllText(Install + "parameter/key.txt", Key + "\n");
            // The install path is stored with its trailing slash; khash is the key file's hash as
            // Sha256Hex returns it, with no case change, unlike Snapshot.
            Common.SetRegValue("INsdir", Install);
            Common.SetRegValue("khash", Common.Sha256Hex(Install + "parameter/key.txt"));
            // Snapshot writes into this folder, so it must exist first.
            Directory.CreateDirectory(API.ADUsersController.TempDir());
            // Accepts every server certificate for the whole process, so requests reach the
            // service's own HTTPS certificate in ServiceTests.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        }

        /// <summary>Runs the static constructor.</summary>
        public static void Init() { }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port; stopping the listener frees it for
        /// the caller.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Uses the local date; throws if nothing has been logged today.
        /// </summary>
        public static string TodayLog() { return File.ReadAllText(Install + "logs/Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"); }

        /// <summary>
        /// CreateSubKey opens the key or creates it, and false makes a missing value no error, so
        /// cleanup works even when a test never set it.
        /// </summary>
        public static void DeleteRegValue(string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(@"SOFTWARE\ObvelorSSO"))
                key.DeleteValue(name, false);
        }

        /// <summary>Writes a snapshot file as the refresh scripts do: windows-1254, its hash in the registry.</summary>
        public static void Snapshot(string file, string content, string regName)
        {
            // The stored hash is taken from the file as written, so it matches the windows-1254
            // bytes; a null regName leaves the old hash in place, so the file no longer matches
            // it.
            string path = API.ADUsersController.TempDir() + file;
            File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes(content));
            if (regName != null) Common.SetRegValue(regName, Common.Sha256Hex(path).ToUpper());
        }

        /// <summary>A request to the shared API server (or to an absolute URL).</summary>
        public static Reply Send(string method, string path, string key = Key, string body = null, string contentType = null, params string[] headers)
        {
            // Any path starting with "http", https included, is used as is; otherwise reading
            // Server.Value starts the shared server on first use.
            var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Server.Value + path);
            request.Method = method;
            // Defaults to the valid key; null sends no key header at all.
            if (key != null) request.Headers["X-Api-Key"] = key;
            // headers holds flat name and value pairs, for example "Accept-Charset", "utf-16".
            // Accept is a restricted header on HttpWebRequest and must go through its property.
            for (int i = 0; i < headers.Length; i += 2)
            {
                if (headers[i] == "Accept") request.Accept = headers[i + 1];
                else request.Headers[headers[i]] = headers[i + 1];
            }
            if (body != null)
            {
                request.ContentType = contentType;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // GetResponse throws for 4xx and 5xx, so the filter keeps that response and tests can
            // assert 404 or 405; failures with no response, such as a closed listener, still
            // propagate.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return new Reply { Status = (int)response.StatusCode, ContentType = response.ContentType, Body = ms.ToArray(), Headers = response.Headers };
            }
        }
    }
}
