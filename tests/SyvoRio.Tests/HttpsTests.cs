/*
 * Checks HttpsSetup on the shared test machine. Ensure is expected to put a certificate into
 * LocalMachine\My, record its thumbprint and port in the registry, bind it for IPv4 and IPv6
 * through netsh, write the HttpListener binding files, and return a SHA-256 public-key pin; Remove
 * undoes all of it. Results are read back through the copied netsh.exe, the certificate store and
 * the binding folder. Dispose runs after each test and clears the setup and both registry values,
 * so every test starts without a certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SyvoRio.Tests
{
    public class HttpsTests : EnvTest, IDisposable
    {
        /// <summary>
        /// HttpListener's per-port .cer and .pvk files, placed below the XDG_CONFIG_HOME that Env
        /// redirected under Root.
        /// </summary>
        static readonly string Bindings = Env.Root + "config/.mono/httplistener/";

        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards; the stored thumbprint
        /// must go, or the next Ensure would look for a certificate that Remove deleted.
        /// </summary>
        public void Dispose()
        {
            HttpsSetup.Remove();
            Env.DeleteRegValue("certthumb");
            Env.DeleteRegValue("sslport");
        }

        /// <summary>
        /// Returns the exit code, a space and stdout, so tests match "0 " for a binding found and
        /// "1 " for none; stdout is read before WaitForExit so a full pipe cannot block the child.
        /// </summary>
        static string Netsh(string args)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("SystemRoot") + "/System32/netsh.exe", args)
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode + " " + output;
            }
        }

        /// <summary>
        /// Returns null when no certificate has that thumbprint; false skips any validity check.
        /// </summary>
        static X509Certificate2 Stored(string thumb)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try { return store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Cast<X509Certificate2>().FirstOrDefault(); }
            finally { store.Close(); }
        }

        // The pin worked out with Mono's own DER reader: the SubjectPublicKeyInfo is the seventh
        // field of the TBSCertificate, or the sixth when the version field is absent.
        static byte[] Spki(byte[] der)
        {
            var tbs = new Mono.Security.ASN1(der)[0];
            // GetBytes returns the whole encoded element, tag and length included, which is what
            // the pin hashes.
            return tbs[tbs[0].Tag == 0xA0 ? 6 : 5].GetBytes();
        }

        [Fact]
        public void EnsureCreatesBindsReusesAndMovesTheCertificate()
        {
            // Each test uses its own ports so that bindings left by one cannot satisfy another.
            string pin = HttpsSetup.Ensure(41001);
            string thumb = Common.RegValue("certthumb");
            X509Certificate2 cert = Stored(thumb);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal("CN=Obvelor SSO Agent", cert.Subject);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal("sha256//" + Convert.ToBase64String(sha.ComputeHash(Spki(cert.RawData))), pin);
            // 8 characters of "sha256//" plus 44 Base64 characters for the 32-byte hash make 52.
            Assert.Equal(52, pin.Length);
            // netsh prints the hash in lower case.
            Assert.Contains("Certificate Hash             : " + thumb.ToLowerInvariant(), Netsh("http show sslcert ipport=0.0.0.0:41001"));
            Assert.StartsWith("0 ", Netsh("http show sslcert ipport=[::]:41001"));
            Assert.Equal(cert.RawData, File.ReadAllBytes(Bindings + "41001.cer"));

            // A second call on the same port reuses the certificate: same pin, same thumbprint.
            Assert.Equal(pin, HttpsSetup.Ensure(41001));
            Assert.Equal(thumb, Common.RegValue("certthumb"));

            // Moving to a new port keeps the certificate and pin but drops both old bindings and
            // the old .cer, writes the new key file and records the new port.
            Assert.Equal(pin, HttpsSetup.Ensure(41002));
            Assert.StartsWith("1 ", Netsh("http show sslcert ipport=0.0.0.0:41001"));
            Assert.StartsWith("1 ", Netsh("http show sslcert ipport=[::]:41001"));
            Assert.False(File.Exists(Bindings + "41001.cer"));
            Assert.True(File.Exists(Bindings + "41002.pvk"));
            Assert.Equal("41002", Common.RegValue("sslport"));
        }

        [Fact]
        public void RemoveDropsTheBindingsAndTheCertificate()
        {
            HttpsSetup.Ensure(41003);
            string thumb = Common.RegValue("certthumb");
            HttpsSetup.Remove();
            Assert.StartsWith("1 ", Netsh("http show sslcert ipport=0.0.0.0:41003"));
            Assert.StartsWith("1 ", Netsh("http show sslcert ipport=[::]:41003"));
            Assert.False(File.Exists(Bindings + "41003.cer"));
            Assert.Null(Stored(thumb));
            // A second removal finds nothing to remove and is no error.
            HttpsSetup.Remove();
        }

        [Fact]
        public void EnsureRefusesAStoredThumbprintWithNoCertificate()
        {
            // A thumbprint with no matching certificate in the store makes Ensure throw instead of
            // making a new one.
            Common.SetRegValue("certthumb", "00112233445566778899AABBCCDDEEFF00112233");
            var ex = Assert.Throws<InvalidOperationException>(() => HttpsSetup.Ensure(41004));
            Assert.Contains("is not in LocalMachine\\My", ex.Message);
        }

        [Fact]
        public void SubjectPublicKeyInfoIsFoundWithAndWithoutTheVersionField()
        {
            // One key serves both versions; version 1 omits the version field and version 3
            // includes it, as the tag check confirms, and the production parser must agree with
            // Spki on both.
            using (var rsa = new RSACryptoServiceProvider(1024))
                foreach (byte version in new byte[] { 1, 3 })
                {
                    var builder = new Mono.Security.X509.X509CertificateBuilder(version)
                    {
                        SerialNumber = new byte[] { 1, 2, 3 }, IssuerName = "CN=t", SubjectName = "CN=t",
                        NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(1), SubjectPublicKey = rsa
                    };
                    byte[] der = builder.Sign(rsa);
                    Assert.Equal(version == 3, new Mono.Security.ASN1(der)[0][0].Tag == 0xA0);
                    Assert.Equal(Spki(der), HttpsSetup.SubjectPublicKeyInfo(der));
                }
        }
    }
}
