/*
 * Sets up the HTTPS endpoint's certificate and port bindings and starts the Windows service. Main
 * with the single argument --remove-https unbinds the port and deletes the managed certificate;
 * otherwise it runs the service. Ensure reuses the certificate whose thumbprint is in the registry
 * value certthumb, or creates one through PowerShell. It then makes sure netsh binds it on both
 * the IPv4 and IPv6 wildcard addresses, and records sslport and certsha256. Netsh leaves each
 * call's exit code in a per-thread field that the caller reads right after. Fingerprint hashes the
 * SubjectPublicKeyInfo that a small DER walk extracts from the certificate.
 */
using System;
using System.Linq;
using System.Net;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace SyvoRio
{
    #region HTTPS certificate + port binding

    /// <summary>
    /// The service's HTTPS endpoint: a self-signed certificate stored in
    /// LocalMachine\My (key marked non-exportable) and bound to the port with
    /// netsh for every address HTTP.sys listens on, so a pinned certificate
    /// works whichever of 0.0.0.0/[::] the clients reach.
    /// </summary>
    static class HttpsSetup
    {
        /// <summary>
        /// Passed as the appid of every netsh add sslcert binding.
        /// </summary>
        const string AppId = "{6B3E2A71-4C8D-4F0E-9A5B-2D7C1E8F3A94}";

        // Per thread, so concurrent Netsh calls do not read each other's exit code.
        [ThreadStatic]
        static int _lastExitCode;

        /// <summary>Returns the certificate's SHA-256 fingerprint: reuses the managed
        /// certificate (thumbprint in the registry) or creates one, binds it, and
        /// stores its fingerprint for the service to print at startup.</summary>
        public static string Ensure(int port)
        {
            // FindStored returns null only when no thumbprint is registered. A registered
            // thumbprint that is missing from the store throws instead of quietly minting a
            // certificate with a new fingerprint.
            X509Certificate2 cert = FindStored();
            if (cert == null)
            {
                cert = Create();
                // The thumbprint is stored before binding, so a later run reuses this certificate
                // even if a bind below throws.
                Common.SetRegValue("certthumb", cert.Thumbprint);
                Common.Log("HTTPS certificate created, SHA-256 " + Fingerprint(cert));
            }

            string oldPort = Common.RegValue("sslport");
            if (oldPort != null && oldPort != port.ToString()) Unbind(oldPort);

            foreach (string ipPort in IpPorts(port.ToString()))
            {
                // Spaces are stripped from the netsh output so the thumbprint search does not
                // depend on netsh's formatting. A binding that already names this certificate is
                // left untouched.
                string shown = Netsh("http show sslcert ipport=" + ipPort).Replace(" ", "");
                if (shown.IndexOf(cert.Thumbprint, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Any existing binding at this ipport is deleted before adding. The output of
                    // this delete is ignored, so a missing binding is harmless.
                    Netsh("http delete sslcert ipport=" + ipPort);
                    string output = Netsh("http add sslcert ipport=" + ipPort +
                        " certhash=" + cert.Thumbprint + " appid=" + AppId + " certstorename=MY");
                    // Netsh sets _lastExitCode on every call, so this code belongs to the add just
                    // above.
                    if (_lastExitCode != 0)
                    {
                        string problem = "netsh could not bind the certificate to " + ipPort + ": " + output.Trim();
                        // A failure on the IPv6 address is only logged. A failure on IPv4 throws,
                        // and in that case Ensure never records sslport or certsha256.
                        if (ipPort.StartsWith("["))
                        {
                            Common.Log(problem + " (IPv4 still served)");
                        }
                        else
                        {
                            throw new InvalidOperationException(problem);
                        }
                    }
                }
            }
            // Reached only after both addresses are bound or the IPv6 failure has been logged.
            Common.SetRegValue("sslport", port.ToString());
            string fingerprint = Fingerprint(cert);
            Common.SetRegValue("certsha256", fingerprint);
            return fingerprint;
        }

        public static void Remove()
        {
            // Unbinds the recorded port. Without a stored thumbprint there is no managed
            // certificate to delete.
            string port = Common.RegValue("sslport");
            if (port != null) Unbind(port);
            string thumb = Common.RegValue("certthumb");
            if (thumb == null) return;
            using (PowerShell powershell = PowerShell.Create())
            {
                // The thumbprint goes in as a script argument rather than script text. -DeleteKey
                // also removes the private key, and SilentlyContinue suppresses the error when the
                // certificate is already gone.
                powershell.AddScript(@"Remove-Item -LiteralPath ('Cert:\LocalMachine\My\' + $args[0]) -DeleteKey -ErrorAction SilentlyContinue").AddArgument(thumb);
                powershell.Invoke();
            }
        }

        /// <summary>HPKP-style pin: base64(SHA-256(SubjectPublicKeyInfo)), the same
        /// value on any box that regenerates the certificate around the same key.</summary>
        public static string Fingerprint(X509Certificate2 cert)
        {
            // The result is "sha256//" followed by the base64 of the 32-byte hash, which is 44
            // characters.
            using (SHA256 sha = SHA256.Create())
                return "sha256//" + Convert.ToBase64String(sha.ComputeHash(SubjectPublicKeyInfo(cert.RawData)));
        }

        // X509Certificate2.PublicKey.EncodedKeyValue is the BIT STRING contents (the key),
        // not the SubjectPublicKeyInfo the pin is defined over — read the DER top-level TLV.
        internal static byte[] SubjectPublicKeyInfo(byte[] der)
        {
            // Header consumes a tag and its length and leaves i at the element's content. So two
            // Header calls step into the Certificate and TBSCertificate sequences, while Skip
            // jumps over a whole element.
            int i = 0;
            Header(der, ref i);                          // Certificate SEQUENCE
            Header(der, ref i);                          // TBSCertificate SEQUENCE
            // The version is an optional explicit [0] element; certificates without one go
            // straight to the serial.
            if (der[i] == 0xA0) Skip(der, ref i);        // version [0]
            for (int k = 0; k < 5; k++) Skip(der, ref i); // serial, signature, issuer, validity, subject
            // start keeps the tag offset, so the returned bytes include the header. i - start is
            // the header size, plus length bytes of content.
            int start = i, length = Header(der, ref i);
            // 0x30 is the DER SEQUENCE tag, which a SubjectPublicKeyInfo must have.
            if (der[start] != 0x30) throw new FormatException("certificate has no SubjectPublicKeyInfo");
            return der.Skip(start).Take(i - start + length).ToArray();
        }

        private static void Skip(byte[] der, ref int i) { int length = Header(der, ref i); i += length; }

        /// <summary>
        /// In the long form, the low 7 bits count the length bytes that follow, read big-endian.
        /// For example, 0x82 0x01 0x0A gives 266.
        /// </summary>
        private static int Header(byte[] der, ref int i)
        {
            i++;                                        // tag (single byte assumed)
            // A first length byte below 0x80 is the length itself.
            int length = der[i++];
            if (length >= 0x80)
            {
                int bytes = length & 0x7F;
                length = 0;
                while (bytes-- > 0) length = (length << 8) | der[i++];
            }
            return length;
        }

        static X509Certificate2 FindStored()
        {
            string thumb = Common.RegValue("certthumb");
            if (thumb == null) return null;
            X509Certificate2 cert = WithStore(OpenFlags.ReadOnly, store =>
                store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Cast<X509Certificate2>().FirstOrDefault());
            if (cert == null)
            {
                throw new InvalidOperationException("HTTPS certificate " + thumb +
                    " (registry certthumb) is not in LocalMachine\\My. Restore it, or delete the " +
                    "certthumb value to create a new one (every box must then pin the new fingerprint).");
            }
            if (!cert.HasPrivateKey) throw new InvalidOperationException("HTTPS certificate " + thumb + " has no private key");
            return cert;
        }

        static X509Certificate2 Create()
        {
            // The local host name becomes the certificate's DNS name.
            string host = Dns.GetHostEntry("").HostName;
            using (PowerShell powershell = PowerShell.Create())
            {
                powershell.AddScript("New-SelfSignedCertificate -Subject 'CN=Obvelor SSO Agent' " +
                    "-DnsName $args[0] -FriendlyName 'Obvelor SSO' " +
                    "-CertStoreLocation Cert:\\LocalMachine\\My " +
                    "-KeyAlgorithm RSA -KeyLength 2048 -KeyExportPolicy NonExportable " +
                    "-KeyUsage DigitalSignature,KeyEncipherment " +
                    "-TextExtension @('2.5.29.37={text}1.3.6.1.5.5.7.3.1') " +
                    "-NotAfter (Get-Date).AddYears(10) | Select-Object -ExpandProperty Thumbprint")
                  .AddArgument(host);
                var found = powershell.Invoke();
                // PowerShell errors or an empty result both count as failure. The error stream's
                // messages are joined into the exception.
                if (powershell.HadErrors || found.Count == 0)
                    throw new InvalidOperationException("New-SelfSignedCertificate failed: " + string.Join("; ",
                        powershell.Streams.Error.Select(e => e.ToString())));
                string thumb = found[0].ToString();
                // Looks up the new certificate by the thumbprint PowerShell printed; First throws
                // if it is not in the store.
                return WithStore(OpenFlags.ReadOnly, store =>
                    store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Cast<X509Certificate2>().First());
            }
        }

        private static T WithStore<T>(OpenFlags flags, Func<X509Store, T> use)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // The store is closed even when use throws.
            try { store.Open(flags); return use(store); }
            finally { store.Close(); }
        }

        static string[] IpPorts(string port)
        {
            // The IPv4 and IPv6 wildcard forms for the given port, as netsh takes them.
            return new[] { "0.0.0.0:" + port, "[::]:" + port };
        }

        static void Unbind(string port)
        {
            foreach (string ipPort in IpPorts(port)) Netsh("http delete sslcert ipport=" + ipPort);
        }

        static string Netsh(string args)
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(
                Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\netsh.exe"), args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                // Standard output and standard error are returned together, because callers search
                // or log the full text.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Stored per thread, so concurrent calls do not overwrite each other's exit code.
                _lastExitCode = process.ExitCode;
                return output;
            }
        }
    }

    #endregion

    static class Program
    {
        static int Main(string[] args)
        {
            // Only exactly one argument equal to --remove-https takes this path. It exits with 1
            // when removal throws.
            if (args.Length == 1 && args[0] == "--remove-https")
            {
                try
                {
                    HttpsSetup.Remove();
                    return 0;
                }
                catch (Exception ex)
                {
                    Common.Log("Error removing HTTPS certificate: " + ex);
                    return 1;
                }
            }
            // Any other arguments run the service; ServiceBase.Run returns only when the service
            // stops.
            ServiceBase.Run(new ServiceBase[] { new APIServiceTest() });
            return 0;
        }
    }
}
