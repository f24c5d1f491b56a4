/*
 * Drives token requests through the host against the SoftHSM token and checks the results with
 * BouncyCastle, openssl and Pkcs11Interop. One test generates a key and CSR on the token and has a
 * local CA sign it. It then imports the certificate with its chain, lists them with their key
 * usages, sees a repeated or differently issued import refused, and deletes the certificate
 * through public static calls. The other test checks the messages for a wrong PIN, a cancelled PIN
 * entry and a missing library. Each step that needs the PIN is preceded by an InDialog call giving
 * the keys to send.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace BridaZo.Browser.Extension.Tests
{
    /// <summary>
    /// Token jobs on the SoftHSM token that tests/run makes with stubs/softhsm-token.sh (user PIN 1234)
    /// </summary>
    public class TokenTests
    {
        /// <summary>
        /// First argument of every InDialog call below; the keys sent with it spell the user PIN
        /// 1234, or 9999 for the wrong one.
        /// </summary>
        const string Pin = "BridaZo - Token PIN";
        static readonly string CertFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "certs");

        /// <summary>
        /// xUnit builds a new instance for each test, so the test origin is allowed again before
        /// every test.
        /// </summary>
        public TokenTests() => Host.AllowTestOrigin();

        static object Request(string action, object fields = null)
        {
            var request = Host.Request(action, fields);
            // Every token request names the library by this root path; the missing-library test
            // shows the host reports such a path with a system folder in front of it.
            request["PKCS11Lib"] = "/libsofthsm2.so";
            return request;
        }

        /// <summary>
        /// Built once and shared by both tests; the quoted organisation holds a comma that must
        /// survive into the CSR, and the extensions value is a JSON string whose two SAN entries
        /// are separated by ';'.
        /// </summary>
        static readonly object GenCSR = Request("GenCSR", new { certSubject = "CN=Token User, O=\"Test Org, Ltd\", C=IN", keyBits = 2048, hashAlgorithm = "SHA256",
            extensions = "{\"SubjectAlternativeName\":\"RFC822NAME=a@b.example;DNSNAME=b.example\"}" });

        static string ImportPayload(params string[] pemFiles)
        {
            // The first PEM file becomes the user certificate and the rest the chain, each as
            // base64 DER; the JSON built from them is base64-encoded once more to form b64Data.
            var certs = pemFiles.Select(f => Convert.ToBase64String(new X509Certificate2(f).RawData)).ToList();
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { UserCertB64 = certs[0], TrustChainB64 = certs.Skip(1).ToList() })));
        }

        [Fact]
        public void KeyMadeOnTheTokenIsCertifiedAndItsCertificateImportedListedAndDeleted()
        {
            Host.InDialog(Pin, "key 1 2 3 4 Return");
            var csrInfo = JsonDocument.Parse(Host.Ask(GenCSR)).RootElement;
            Assert.Equal("SoftHSM project", csrInfo.GetProperty("Make").GetString());
            Assert.Equal("SoftHSM v2", csrInfo.GetProperty("Model").GetString());
            var csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(Convert.FromBase64String(csrInfo.GetProperty("CSR").GetString()));
            Assert.True(csr.Verify());
            // The subject comes back with the comma in "Test Org, Ltd" escaped and the quotes
            // gone.
            Assert.Equal("CN=Token User,O=Test Org\\, Ltd,C=IN", csr.GetCertificationRequestInfo().Subject.ToString());
            Assert.Equal("GeneralNames:\n    1: a@b.example\n    2: b.example\n", Host.SubjectAltNames(csr).Replace("\r", ""));

            // The CA issues the certificate (its SAN is the one that the CSR asked for)
            string csrFile = Path.Combine(CertFolder, "token.csr"), certFile = Path.Combine(CertFolder, "token.pem");
            File.WriteAllText(csrFile, "-----BEGIN CERTIFICATE REQUEST-----\n" + csrInfo.GetProperty("CSR").GetString() + "\n-----END CERTIFICATE REQUEST-----\n");
            // openssl runs in the certs folder so that ca.pem, ca.key and ca.cnf resolve relative
            // to it.
            Process.Start(new ProcessStartInfo("openssl", $"x509 -req -in {csrFile} -CA ca.pem -CAkey ca.key -CAcreateserial -out {certFile} -extfile ca.cnf -extensions user_ext")
                { WorkingDirectory = CertFolder, UseShellExecute = false }).WaitForExit();
            var cert = new X509Certificate2(certFile);
            string payload = ImportPayload(certFile, Path.Combine(CertFolder, "ca.pem"));

            // The empty cached PIN is refused, so the PIN is asked for
            Host.InDialog(Pin, "key 1 2 3 4 Return");
            Assert.Contains("\"IsSuccessUserCertImport\":true", Host.Ask(Request("ImportCER", new { certIssuer = "CN=Test CA", b64Data = payload })));

            // Keys the listed certificates by subject so the user and CA certificates can be
            // looked up by name; ToDictionary throws if two share a subject.
            var onToken = JsonDocument.Parse(Host.Ask(Request("GetSCDetailsAndCerts"))).RootElement.GetProperty("Certs").EnumerateArray()
                .ToDictionary(c => new X509Certificate2(Convert.FromBase64String(c.GetProperty("CertB64").GetString())).Subject, c => (X509KeyUsageFlags)c.GetProperty("x509KeyUsageFlags").GetInt32());
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, onToken[cert.Subject]);
            // The chain certificate from the payload is listed as well, with only certificate and
            // CRL signing usages.
            Assert.Equal(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, onToken["O=Test Org, CN=Test CA"]);

            Host.InDialog(Pin, "key 1 2 3 4 Return");
            // A second import of the same payload is turned down as a duplicate.
            Assert.Contains("already present in token.", Host.Ask(Request("ImportCER", new { certIssuer = "CN=Test CA", b64Data = payload })));
            // No keystrokes are arranged for this call, so the issuer mismatch is reported before
            // any PIN is needed.
            Assert.StartsWith("SDHost Error: Certificate Import failed. Certificate Issuer is different",
                Host.Ask(Request("ImportCER", new { certIssuer = "CN=Other CA", b64Data = payload }), 0));

            // Public calls that no request reaches, made as the program makes them: from its folder
            Environment.CurrentDirectory = Path.GetDirectoryName(Host.Exe);
            var listed = PKCS11SCUtils.GetSCCerts("/libsofthsm2.so", X509RevocationMode.NoCheck);
            Assert.Contains($"\"CertThumbprint\":\"{cert.Thumbprint}\",\"CertName\":\"Token User\"", listed.TxnOutcome);
            Assert.Contains("\"CertOrg\":\"Test Org, Ltd\"", listed.TxnOutcome);

            Host.InDialog(Pin, "key 1 2 3 4 Return");
            // Deletion needs the PIN again and finds the object by the CKA_ID that CertificateId
            // reads straight from the token.
            var deleted = PKCS11CertDownloader.DelCertWithId("/libsofthsm2.so", CertificateId(cert));
            Assert.Equal("Certificated Deleted Successfully in Token.", deleted.TxnOutcome);
            // A fresh listing after the delete no longer holds the thumbprint.
            Assert.DoesNotContain(cert.Thumbprint, PKCS11SCUtils.GetSCCerts("/libsofthsm2.so", X509RevocationMode.NoCheck).TxnOutcome);
        }

        [Fact]
        public void WrongPinCancelAndMissingLibraryAreReported()
        {
            // 9999 is not the user PIN.
            Host.InDialog(Pin, "key 9 9 9 9 Return");
            Assert.Equal("SDHost Error: Token / Smartcard PIN Incorrect", Host.Ask(GenCSR, 0));
            // Escape closes the PIN entry without a value.
            Host.InDialog(Pin, "key Escape");
            Assert.Equal("SDHost Error: User cancelled Token / Smartcard PIN entry.", Host.Ask(GenCSR, 0));
            // The expected message places a Windows system folder before the library path, on this
            // platform too.
            Assert.Equal("SDHost Error: Required Smartcard driver C:\\Windows\\System32\\/missing.so not found. Install token drivers and try again.",
                Host.Ask(new { action = "GetSCDetailsAndCerts", origin = "https://portal.example", PKCS11Lib = "/missing.so" }, 0));
        }

        /// <summary>CKA_ID of the certificate object on the token</summary>
        static string CertificateId(X509Certificate2 cert)
        {
            var factories = new Pkcs11InteropFactories();
            // Loads the token library from its installed path, in the test process and outside the
            // host.
            using (var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, "/usr/lib/softhsm/libsofthsm2.so", AppType.MultiThreaded))
            using (var session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadOnly))
            {
                // Matches on the exact DER bytes; Single throws unless exactly one object on the
                // token holds them, so a duplicate left by the import would fail here.
                var found = session.FindAllObjects(new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, cert.RawData) });
                return session.GetAttributeValue(found.Single(), new List<CKA> { CKA.CKA_ID })[0].GetValueAsString();
            }
        }
    }
}
