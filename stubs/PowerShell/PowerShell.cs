// Stand-in for PowerShell (System.Management.Automation), which Mono does not have. It carries out
// the two scripts HttpsSetup hands it, on Mono's LocalMachine\My certificate store:
// New-SelfSignedCertificate (its thumbprint is the output) and Remove-Item of a
// Cert:\LocalMachine\My\<thumbprint> path. Any other script is not carried out: Invoke adds an
// error record for it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Mono.Security.Cryptography;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;

namespace System.Management.Automation
{
    /// <summary>
    /// Unlike real PowerShell, which chains the commands added to one instance into a single
    /// pipeline, this stub runs each added script on its own and collects each one's output
    /// separately.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        const string StorePrefix = @"Cert:\LocalMachine\My\";
        readonly List<KeyValuePair<string, List<object>>> _commands = new List<KeyValuePair<string, List<object>>>();
        readonly PSDataStreams _streams = new PSDataStreams();

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string script)
        {
            _commands.Add(new KeyValuePair<string, List<object>>(script, new List<object>()));
            return this;
        }

        /// <summary>An argument of the script added last ($args[n]).</summary>
        public PowerShell AddArgument(object value)
        {
            _commands[_commands.Count - 1].Value.Add(value);
            return this;
        }

        public PSDataStreams Streams { get { return _streams; } }

        public bool HadErrors { get { return _streams.Error.Count > 0; } }

        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            foreach (var command in _commands)
            {
                try
                {
                    string script = command.Key.Trim();
                    if (script.StartsWith("New-SelfSignedCertificate ")) output.Add(new PSObject(NewSelfSignedCertificate(script, command.Value)));
                    else if (script.StartsWith("Remove-Item ") && script.Contains(StorePrefix)) RemoveCertificate(script, command.Value);
                    else throw new NotSupportedException("not carried out by the PowerShell stand-in: " + script);
                }
                catch (Exception ex) { _streams.Error.Add(new ErrorRecord(ex.Message)); }
            }
            return output;
        }

        public void Dispose() { }

        // A parameter's text: a quoted literal or $args[n].
        static string Parameter(string script, string name, List<object> args)
        {
            Match m = Regex.Match(script, "-" + name + @" (?:'(?<text>[^']*)'|\$args\[(?<arg>\d+)\]|(?<text>[^\s|]+))");
            if (!m.Success) return null;
            return m.Groups["arg"].Success ? Convert.ToString(args[int.Parse(m.Groups["arg"].Value)]) : m.Groups["text"].Value;
        }

        static string NewSelfSignedCertificate(string script, List<object> args)
        {
            // A missing -CertStoreLocation is refused here, while New-SelfSignedCertificate falls
            // back to Cert:\CurrentUser\My.
            if (!string.Equals(Parameter(script, "CertStoreLocation", args), StorePrefix.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("the PowerShell stand-in stores certificates in " + StorePrefix.TrimEnd('\\') + " only");
            if (!string.Equals(Parameter(script, "KeyAlgorithm", args) ?? "RSA", "RSA", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("the PowerShell stand-in makes RSA keys only");
            string subject = Parameter(script, "Subject", args), dnsName = Parameter(script, "DnsName", args);
            Match years = Regex.Match(script, @"-NotAfter \(Get-Date\)\.AddYears\((\d+)\)");
            // Mono's certificate store cannot load a private key one of whose numbers starts with a
            // zero byte (HasPrivateKey is then false), so such a key is drawn again.
            RSACryptoServiceProvider rsa;
            RSAParameters key;
            do
            {
                rsa = new RSACryptoServiceProvider(int.Parse(Parameter(script, "KeyLength", args) ?? "2048"));
                key = rsa.ExportParameters(true);
            } while (new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.Any(n => n[0] == 0));
            var serial = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7F;
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = serial,
                IssuerName = subject ?? "CN=" + dnsName,
                SubjectName = subject ?? "CN=" + dnsName,
                NotBefore = DateTime.UtcNow,
                NotAfter = years.Success ? DateTime.UtcNow.AddYears(int.Parse(years.Groups[1].Value)) : DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256"
            };
            if (dnsName != null) builder.Extensions.Add(new SubjectAltNameExtension(null, new[] { dnsName }, null, null));
            string usages = Parameter(script, "KeyUsage", args);
            // When -KeyUsage or the extended-key-usage text extension is not given, no such
            // extension is written at all, whereas the cmdlet adds default key usages and client
            // and server authentication purposes.
            if (usages != null)
            {
                var keyUsage = new KeyUsageExtension();
                foreach (string usage in usages.Split(','))
                    keyUsage.KeyUsage |= (KeyUsages)Enum.Parse(typeof(KeyUsages), usage.Trim(), true);
                builder.Extensions.Add(keyUsage);
            }
            // -TextExtension @('2.5.29.37={text}OID,OID'): the extended key usages.
            Match eku = Regex.Match(script, @"2\.5\.29\.37=\{text\}(?<oids>[0-9.,]+)");
            if (eku.Success)
            {
                var extended = new ExtendedKeyUsageExtension();
                foreach (string oid in eku.Groups["oids"].Value.Split(',')) extended.KeyPurpose.Add(oid);
                builder.Extensions.Add(extended);
            }
            byte[] raw = builder.Sign(rsa);
            X509StoreManager.LocalMachine.Personal.Import(new X509Certificate(raw) { RSA = rsa });
            return Thumbprint(raw);
        }

        static string Thumbprint(byte[] raw)
        {
            using (SHA1 sha1 = SHA1.Create()) return BitConverter.ToString(sha1.ComputeHash(raw)).Replace("-", "");
        }

        static void RemoveCertificate(string script, List<object> args)
        {
            Match m = Regex.Match(script, @"-LiteralPath \('(?<prefix>[^']*)' \+ \$args\[(?<arg>\d+)\]\)");
            string path = m.Success ? m.Groups["prefix"].Value + args[int.Parse(m.Groups["arg"].Value)] : Parameter(script, "LiteralPath", args) ?? "";
            string thumb = path.StartsWith(StorePrefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(StorePrefix.Length) : null;
            X509Store store = X509StoreManager.LocalMachine.Personal;
            X509Certificate cert = store.Certificates.Cast<X509Certificate>().FirstOrDefault(c =>
                string.Equals(Thumbprint(c.RawData), thumb, StringComparison.OrdinalIgnoreCase));
            if (cert == null)
            {
                if (Regex.IsMatch(script, @"-ErrorAction SilentlyContinue", RegexOptions.IgnoreCase)) return;
                throw new InvalidOperationException("Cannot find path '" + path + "' because it does not exist.");
            }
            store.Remove(cert);
            if (!script.Contains("-DeleteKey")) return;
            // Mono keeps the key in the machine key store under the container the import named.
            var csp = new CspParameters { KeyContainerName = CryptoConvert.ToHex(cert.Hash), Flags = CspProviderFlags.UseMachineKeyStore };
            using (var key = new RSACryptoServiceProvider(csp)) { key.PersistKeyInCsp = false; key.Clear(); }
        }
    }

    public sealed class PSObject
    {
        readonly object _value;
        public PSObject(object value) { _value = value; }
        public override string ToString() { return Convert.ToString(_value); }
    }

    public sealed class PSDataStreams
    {
        readonly List<ErrorRecord> _error = new List<ErrorRecord>();
        public List<ErrorRecord> Error { get { return _error; } }
    }

    public sealed class ErrorRecord
    {
        readonly string _message;
        public ErrorRecord(string message) { _message = message; }
        public override string ToString() { return _message; }
    }
}
