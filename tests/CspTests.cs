/*
 * Exercises the host's jobs on a key held by a Windows CSP: generating a key and CSR, having the
 * test CA certify it with openssl, importing the certificate and trust chain, and flushing a
 * cached PIN. The main test chains six requests in one host run. Two of them are built from the
 * answer before, so the certificate issued for the first CSR is kept in a local and reused. The
 * CSP is named in the PKCS11Lib field, and import payloads travel as base64 of their JSON.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BridaZo.Browser.Extension.Tests
{
    /// <summary>
    /// Jobs on a Windows CSP key, with the providers that tests/run writes into Mono's registry (stubs/csp-providers.sh)
    /// </summary>
    public class CspTests
    {
        const string Provider = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        static readonly string CertFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "certs");
        static readonly string CaB64 = Convert.ToBase64String(new X509Certificate2(Path.Combine(CertFolder, "ca.pem")).RawData);
        static readonly string OtherCaB64 = Convert.ToBase64String(new X509Certificate2(Path.Combine(CertFolder, "other-ca.pem")).RawData);

        /// <summary>
        /// The payload is serialized to JSON, and base64 of its UTF-8 bytes becomes b64Data;
        /// certIssuer is checked against the certificate's actual issuer, as the refused import
        /// shows.
        /// </summary>
        static object Import(string certIssuer, object payload) => new { action = "ImportCER", origin = "https://portal.example", PKCS11Lib = Provider, certIssuer,
            b64Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))) };

        /// <summary>The test CA issues a certificate for the CSR of a GenCSR answer</summary>
        static X509Certificate2 Issue(JsonElement genCsrAnswer)
        {
            // The GenCSR result is JSON text whose CSR property is the base64 DER request;
            // wrapping it in PEM lines lets openssl read it.
            string csr = JsonDocument.Parse(genCsrAnswer.GetProperty("result").GetString()).RootElement.GetProperty("CSR").GetString();
            File.WriteAllText(Path.Combine(CertFolder, "csp.csr"), "-----BEGIN CERTIFICATE REQUEST-----\n" + csr + "\n-----END CERTIFICATE REQUEST-----\n");
            // It runs in the cert folder so the relative file names resolve. -CAcreateserial
            // creates the serial file on first use, and user_ext from ca.cnf sets the issued
            // certificate's extensions.
            Process.Start(new ProcessStartInfo("openssl", "x509 -req -in csp.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out csp.pem -extfile ca.cnf -extensions user_ext")
                { WorkingDirectory = CertFolder, UseShellExecute = false }).WaitForExit();
            return new X509Certificate2(Path.Combine(CertFolder, "csp.pem"));
        }

        [Fact]
        public void CspKeyIsCertifiedAndItsCertificateImportedIntoTheUserStore()
        {
            Host.AllowTestOrigin();
            // Assigned inside the second request's Func, which Host.Run calls only after the
            // GenCSR answer has arrived, and read by the third request.
            X509Certificate2 cert = null;
            var answers = Host.Run(
                new { action = "GenCSR", origin = "https://portal.example", PKCS11Lib = Provider, certSubject = "CN=CSP User, O=\"Test Org, Ltd\"", keyBits = 2048, hashAlgorithm = "SHA256",
                    extensions = "{\"SubjectAlternativeName\":\"RFC822NAME=csp@test.example;URI=https://test.example/?id=1;\"}" },
                (Func<JsonElement, object>)(csrAnswer => Import("CN=Other CA", new { UserCertB64 = Convert.ToBase64String((cert = Issue(csrAnswer)).RawData) })),
                (Func<JsonElement, object>)(_ => Import("CN=Test CA", new { UserCertB64 = Convert.ToBase64String(cert.RawData), TrustChainB64 = new[] { CaB64 } })),
                Import("CN=Test CA", new { TrustChainB64 = new[] { CaB64 } }),
                Import("CN=Test CA", new { TrustChainB64 = new[] { OtherCaB64 } }),
                new { action = "GenCSR", origin = "https://portal.example", PKCS11Lib = Provider, certSubject = "CN=CSP User", keyBits = 1024, extensions = "null" });

            var csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(Convert.FromBase64String(JsonDocument.Parse(answers[0].GetProperty("result").GetString()).RootElement.GetProperty("CSR").GetString()));
            Assert.True(csr.Verify());
            // BouncyCastle prints the subject with no space after commas and escapes the comma
            // inside the organization value.
            Assert.Equal("CN=CSP User,O=Test Org\\, Ltd", csr.GetCertificationRequestInfo().Subject.ToString());
            Assert.Equal(2048, ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)csr.GetPublicKey()).Modulus.BitLength);
            // Tag 1 is rfc822Name and tag 6 is uniformResourceIdentifier, so each SAN entry kept
            // its type. Carriage returns are dropped so the text compares the same whatever the
            // line endings.
            Assert.Equal("GeneralNames:\n    1: csp@test.example\n    6: https://test.example/?id=1\n", Host.SubjectAltNames(csr).Replace("\r", ""));

            Assert.StartsWith("SDHost Error: Certificate Import failed. Certificate Issuer is different", answers[1].GetProperty("result").GetString());
            Assert.Contains("\"IsSuccessUserCertImport\":true", answers[2].GetProperty("result").GetString());
            // With no user certificate in the payload, the chain still imports its one
            // certificate, and the user part reports why it did nothing.
            Assert.Contains("\"UserCertImportOutcome\":\"User Certificate not present in Import Certificate Payload.\",\"TrustChainImportCount\":1", answers[3].GetProperty("result").GetString());
            // A root that is not yet trusted is imported too
            Assert.Contains("\"TrustChainImportCount\":1,\"TrustChainImportOutcome\":\"Root Certificate Imported Successfully", answers[4].GetProperty("result").GetString());
            // JSON null as the extensions: a CSR without them
            Assert.Equal(1, answers[5].GetProperty("status_cd").GetInt32());
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Exactly one copy must be in the store, so the refused first import must not have
            // added it as well.
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false));
        }

        [Fact]
        public void FlushCSPPINClearsTheCachedPinOfTheCertificatesKey()
        {
            Host.AllowTestOrigin();
            string userThumbprint = new X509Certificate2(Path.Combine(CertFolder, "user.pem")).Thumbprint;
            // An unknown thumbprint gives the same not-found error as the signing jobs.
            Assert.Equal("Cached PIN of the certificate's key flushed.", Host.Ask(new { action = "FlushCSPPIN", origin = "https://portal.example", certThumbPrint = userThumbprint }));
            Assert.Equal("SDHost Error: Certificate not found by given thumbprint.", Host.Ask(new { action = "FlushCSPPIN", origin = "https://portal.example", certThumbPrint = "00FF" }, 0));
        }
    }
}
