// Stand-in for netsh.exe's HTTP.sys certificate bindings: "http add|show|delete sslcert
// ipport=ADDR:PORT ...". Bindings are kept per ipport in sslcert.txt in the folder where Mono's
// HttpListener looks for a port's certificate (~/.config/.mono/httplistener); while a port has a
// binding, its certificate and private key stand there as PORT.cer and PORT.pvk, which is what
// binding means to Mono. Exit codes as netsh's: 0 on success, 1 with a message on failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

/// <summary>
/// Unlike netsh, which keeps one certificate per ipport in HTTP.sys, this stub keeps a single
/// PORT.cer and PORT.pvk per port: binding a second address on the same port overwrites the first
/// one's files, and deleting one address keeps the files while another address on that port is
/// still bound.
/// </summary>
static class Netsh
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
    static readonly string Table = Path.Combine(Dir, "sslcert.txt");

    static int Main(string[] args)
    {
        Dictionary<string, string> options = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0].ToLowerInvariant(), kv => kv[1]);
        string ipPort;
        // Unlike netsh, where "http show sslcert" with no ipport lists every binding and
        // hostnameport bindings are also accepted, this stub refuses any sslcert command without
        // ipport=.
        if (args.Length < 3 || args[0] != "http" || args[2] != "sslcert" || !options.TryGetValue("ipport", out ipPort))
        {
            Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
            return 1;
        }
        // ipport -> certificate hash, appid, store name
        Dictionary<string, string[]> bindings = File.Exists(Table)
            ? File.ReadAllLines(Table).Select(l => l.Split(' ')).Where(f => f.Length == 4).ToDictionary(f => f[0], f => f.Skip(1).ToArray())
            : new Dictionary<string, string[]>();
        string port = ipPort.Substring(ipPort.LastIndexOf(':') + 1);
        string[] binding;
        switch (args[1])
        {
            case "show":
                Console.WriteLine("\nSSL Certificate bindings:\n-------------------------\n");
                if (!bindings.TryGetValue(ipPort, out binding)) { Console.WriteLine("The system cannot find the file specified."); return 1; }
                Console.WriteLine("    IP:port                      : " + ipPort);
                Console.WriteLine("    Certificate Hash             : " + binding[0].ToLowerInvariant());
                Console.WriteLine("    Application ID               : " + binding[1]);
                Console.WriteLine("    Certificate Store Name       : " + binding[2]);
                return 0;
            case "delete":
                if (!bindings.Remove(ipPort)) { Console.WriteLine("SSL Certificate deletion failed, Error: 2\nThe system cannot find the file specified."); return 1; }
                if (!bindings.Keys.Any(k => k.EndsWith(":" + port)))
                {
                    File.Delete(Path.Combine(Dir, port + ".cer"));
                    File.Delete(Path.Combine(Dir, port + ".pvk"));
                }
                Save(bindings);
                Console.WriteLine("SSL Certificate successfully deleted");
                return 0;
            case "add":
                string hash, appId, storeName;
                options.TryGetValue("certhash", out hash);
                options.TryGetValue("appid", out appId);
                if (!options.TryGetValue("certstorename", out storeName)) storeName = "MY";
                if (hash == null || appId == null) { Console.WriteLine("The parameter is incorrect."); return 1; }
                if (bindings.ContainsKey(ipPort)) { Console.WriteLine("SSL Certificate add failed, Error: 183\nCannot create a file when that file already exists."); return 1; }
                X509Certificate2 cert = Find(hash, storeName);
                if (cert == null || !cert.HasPrivateKey)
                {
                    Console.WriteLine("SSL Certificate add failed, Error: 1312\nA specified logon session does not exist. It may already have been terminated.");
                    return 1;
                }
                Directory.CreateDirectory(Dir);
                File.WriteAllBytes(Path.Combine(Dir, port + ".cer"), cert.RawData);
                new PrivateKey { RSA = (RSA)cert.PrivateKey }.Save(Path.Combine(Dir, port + ".pvk"));
                bindings[ipPort] = new[] { hash, appId, storeName };
                Save(bindings);
                Console.WriteLine("SSL Certificate successfully added");
                return 0;
            default:
                Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
                return 1;
        }
    }

    static X509Certificate2 Find(string thumbprint, string storeName)
    {
        // Store names are case-insensitive on Windows; Mono's folder for MY is "My".
        var store = new X509Store(storeName.Equals("MY", StringComparison.OrdinalIgnoreCase) ? "My" : storeName, StoreLocation.LocalMachine);
        try
        {
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
        }
        finally { store.Close(); }
    }

    static void Save(Dictionary<string, string[]> bindings)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllLines(Table, bindings.Select(b => b.Key + " " + string.Join(" ", b.Value)));
    }
}
