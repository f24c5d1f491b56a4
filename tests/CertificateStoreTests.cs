/*
 * Drives the host's certificate-store jobs end to end and checks each answer with the platform's
 * or BouncyCastle's own crypto against the user certificate in $HOME/certs. Most tests go through
 * Ask, which runs one request in a new host process via Host.Ask and asserts its status. The
 * request comes from the allowed test origin and names the user certificate by thumbprint unless
 * the fields already name one. The constructor rewrites the settings before each test, so no site
 * dialog opens and no update check is due. Failed jobs answer with status 0 and an "SDHost Error:"
 * result.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace BridaZo.Browser.Extension.Tests
{
    /// <summary>
    /// Jobs on the user's certificate store, which tests/run fills with tests/make-certs.sh and stubs/user-store.sh
    /// </summary>
    public class CertificateStoreTests
    {
        static readonly string CertFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "certs");
        static readonly X509Certificate2 UserCert = new X509Certificate2(Path.Combine(CertFolder, "user.pem"));
        static readonly RSA PublicKey = UserCert.GetRSAPublicKey();
        /// <summary>
        /// The digest that the hash-signing tests send: 32 bytes of SHA-256, against which their
        /// signatures are checked.
        /// </summary>
        static readonly byte[] Hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("document"));

        public CertificateStoreTests() => Host.AllowTestOrigin();

        static string Ask(string action, object fields, int status = 1)
        {
            var request = Host.Request(action, fields);
            // Only a missing key is filled in, so a thumbprint given as an empty string stays
            // empty and the host must find the certificate another way, as the PAN test needs.
            if (!request.ContainsKey("certThumbPrint"))
                request["certThumbPrint"] = UserCert.Thumbprint;
            return Host.Ask(request, status);
        }

        [Fact]
        public void SignHashSignsTheGivenHash()
        {
            // The host signs the given digest as it is, with no second hashing: VerifyHash with
            // PKCS#1 v1.5 over the same 32 bytes must pass.
            var signature = Convert.FromBase64String(Ask("SignHash", new { hash = Convert.ToBase64String(Hash), x509RevocationMode = 1 }));
            Assert.True(PublicKey.VerifyHash(Hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignAuthTokenSignsTheToken()
        {
            // Here the host hashes the token text itself with the algorithm named "SHA-512", so
            // the check uses VerifyData over the token's UTF-8 bytes.
            var signature = Convert.FromBase64String(Ask("SignAuthToken", new { authToken = "token-1", hashAlgorithm = "SHA-512" }));
            Assert.True(PublicKey.VerifyData(Encoding.UTF8.GetBytes("token-1"), signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void IceGateSignJsonSignsWithSha1OverTheSha256OfTheData()
        {
            byte[] json = Encoding.UTF8.GetBytes("{\"a\":1}");
            // The host signs SHA-1-with-RSA over the 32-byte SHA-256 digest of the data rather
            // than over the data, so VerifyData hashes that digest once more with SHA-1.
            var signature = Convert.FromBase64String(Ask("IceGateSignJson", new { b64Data = Convert.ToBase64String(json) }));
            Assert.True(PublicKey.VerifyData(SHA256.Create().ComputeHash(json), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignHashCmsSignsTheTextAndIncludesTheCertificatesAsked()
        {
            // EndCertOnly must embed just the signer's certificate, and WholeChain the signer plus
            // the test CA, hence counts of 1 and 2.
            foreach (var (includeOption, certCount) in new[] { (X509IncludeOption.EndCertOnly, 1), (X509IncludeOption.WholeChain, 2) })
            {
                var cms = new SignedCms();
                // For this job the hash field carries plain text, which ends up as the embedded
                // content rather than being detached.
                cms.Decode(Convert.FromBase64String(Ask("SignHashCms", new { hash = "text to sign", certIncludeOptions = (int)includeOption })));
                // true checks the signature value only, without building a certificate chain.
                cms.CheckSignature(true);
                Assert.Equal("text to sign", Encoding.UTF8.GetString(cms.ContentInfo.Content));
                Assert.Equal(certCount, cms.Certificates.Count);
            }
        }

        [Fact]
        public void PdfSignFromTokenGivesADetachedPkcs7OverSignedAttributesHoldingTheHash()
        {
            var signed = new Org.BouncyCastle.Cms.CmsSignedData(Convert.FromBase64String(Ask("PdfSignFromToken", new { hash = Convert.ToBase64String(Hash) })));
            var signer = signed.GetSignerInfos().GetSigners().Single();
            // The messageDigest signed attribute must hold the given hash bytes unchanged, and the
            // RSA signature covers the encoded signed attributes, not the hash.
            var digest = signer.SignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Pkcs9AtMessageDigest];
            Assert.Equal(Hash, ((Org.BouncyCastle.Asn1.Asn1OctetString)digest.AttrValues[0]).GetOctets());
            Assert.True(PublicKey.VerifyData(signer.GetEncodedSignedAttributes(), signer.GetSignature(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // ToString(16) drops leading zeros and writes lowercase, so the serial is uppercased
            // and left-padded to the certificate's serial length; for example "0A1B" comes back as
            // "a1b" and is rebuilt as "0A1B".
            Assert.Equal(UserCert.SerialNumber, signer.SignerID.SerialNumber.ToString(16).ToUpper().PadLeft(UserCert.SerialNumber.Length, '0'));

            // The signing-certificate attribute, which this job leaves out, hashes the certificate with the algorithm that it names
            var pkcs7 = new PKCS7(new[] { Program.BCX509CertParser.ReadCertificate(UserCert.RawData) }, "SHA384");
            // GetAuthenticatedAttributeSet is called in-process with SigningCertificateV2 switched
            // on, so the attribute can be read back from the table.
            var attributes = new Org.BouncyCastle.Asn1.Cms.AttributeTable(pkcs7.GetAuthenticatedAttributeSet(Hash, "SHA384",
                new SignatureAttributes { signedAttrib = new SignedAttributes { SigningCertificateV2 = true } }));
            var certId = Org.BouncyCastle.Asn1.Ess.SigningCertificateV2.GetInstance(
                attributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2].AttrValues[0]).GetCerts()[0];
            Assert.Equal("2.16.840.1.101.3.4.2.2", certId.HashAlgorithm.Algorithm.Id);
            // The ESS certificate hash must be SHA-384 of the DER certificate, matching the
            // algorithm given to both PKCS7 and the attribute set.
            Assert.Equal(SHA384.Create().ComputeHash(UserCert.RawData), certId.GetCertHash());
        }

        [Fact]
        public void SignXmlGivesAnEnvelopedSignatureThatVerifies()
        {
            string xmlDoc = Convert.ToBase64String(Encoding.UTF8.GetBytes("<doc><a>1</a></doc>"));
            // An empty Uri with the enveloped-signature transform signs the whole document while
            // leaving out the Signature element added to it.
            string parms = "{\"XmlReferences\":[{\"Uri\":\"\",\"Transforms\":[\"XmlDsigEnvelopedSignatureTransform\"]}]}";

            var signedDoc = new XmlDocument();
            // By default the result is the complete signed document, base64-encoded.
            signedDoc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(Ask("SignXML", new { xmlDoc, xmlSignParms = parms }))));
            var signedXml = new SignedXml(signedDoc);
            signedXml.LoadXml((XmlElement)signedDoc.GetElementsByTagName("Signature")[0]);
            // true verifies the signature value against the certificate's key without checking its
            // chain.
            Assert.True(signedXml.CheckSignature(UserCert, true));

            // With ReturnCompleteSignedXML false the result is only the Signature element,
            // returned as XML text rather than base64.
            Assert.StartsWith("<Signature ", Ask("SignXML", new { xmlDoc, xmlSignParms = parms.Replace("{\"Xml", "{\"ReturnCompleteSignedXML\":false,\"Xml") }));
            Assert.Equal("SDHost Error: XmlSignParms is required.", Ask("SignXML", new { xmlDoc }, 0));
        }

        [Fact]
        public void EncryptedDataDecryptsBackWithPkcs1()
        {
            // Both requests select the certificate by the KeyEncipherment usage, and the round
            // trip must give back the same base64 text.
            var keyUsage = new { keyUsageFilter = (int)X509KeyUsageFlags.KeyEncipherment };
            string encrypted = Ask("EncryptB64Data", new { b64Data = "c2VjcmV0", keyUsage.keyUsageFilter });
            Assert.Equal("c2VjcmV0", Ask("DecryptB64Data", new { b64Data = encrypted, keyUsage.keyUsageFilter }));
        }

        [Fact]
        public void GetCertificatesListsTheUsableCertificate()
        {
            // Single: exactly one certificate in the store passes the host's listing filter.
            var listed = JsonDocument.Parse(Ask("GetCertificates", new { })).RootElement.EnumerateArray().Single();
            Assert.Equal(UserCert.Thumbprint, listed.GetProperty("CertThumbprint").GetString());
            Assert.Equal("Test User", listed.GetProperty("CertName").GetString());
            // The organization comes back whole even though its value holds a comma.
            Assert.Equal("Test Org, Ltd", listed.GetProperty("CertOrg").GetString());
            Assert.Equal("user@test.example", listed.GetProperty("CertEMail").GetString());
            Assert.Equal(UserCert.NotAfter.ToString("dd-MMM-yyyy"), listed.GetProperty("CertExp").GetString());
        }

        [Fact]
        public void GetSelCertFromTokenGivesTheCertificateDetails()
        {
            var details = JsonDocument.Parse(Ask("GetSelCertFromToken", new { })).RootElement;
            // The certificate comes back as base64 of its DER bytes.
            Assert.Equal(Convert.ToBase64String(UserCert.RawData), details.GetProperty("Cert").GetString());
            Assert.Contains("CN=Test User", details.GetProperty("SelCertSubject").GetString());
            Assert.Equal("user@test.example", details.GetProperty("eMail").GetString());
        }

        [Fact]
        public void ITReturnSignFindsTheCertificateByPanOrElseByThumbprint()
        {
            string hash = Convert.ToBase64String(Hash);
            // The first request sends an empty thumbprint and a lowercase PAN with a trailing
            // space, so the host must match the PAN ignoring case and surrounding space. The
            // second sends no PAN and falls back to the thumbprint that Ask adds.
            foreach (var found in new[] { Ask("ITReturnSign", new { hash, PAN = "abcde1234f ", certThumbPrint = "" }), Ask("ITReturnSign", new { hash }) })
                Assert.True(PublicKey.VerifyHash(Hash, Convert.FromBase64String(found), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // An unmatched PAN is an error even though Ask also added a valid thumbprint, so a
            // failed PAN lookup is not rescued by the thumbprint.
            Assert.Equal("SDHost Error: Certificate for given PAN: ZZZZZ9999Z Not found.", Ask("ITReturnSign", new { hash, PAN = "ZZZZZ9999Z" }, 0));
            // By thumbprint, the revocation check that the request asks for is made
            string revoked = new X509Certificate2(Path.Combine(CertFolder, "revoked.cer")).Thumbprint;
            // x509RevocationMode 1 asks for the revocation check, and the revoked certificate's
            // status turns the job into an error.
            Assert.StartsWith("SDHost Error: Certificate Status: Revoked", Ask("ITReturnSign", new { hash, certThumbPrint = revoked, x509RevocationMode = 1 }, 0));
        }

        [Fact]
        public void UnknownThumbprintOrMalformedHashIsReportedAndTheHostGoesOn()
        {
            // All three requests go to one host process, so the third answer shows that the host
            // keeps serving after two failed jobs. GetHostDetails needs neither a certificate nor
            // an origin.
            var answers = Host.Run(
                new { action = "SignHash", origin = "https://portal.example", hash = Convert.ToBase64String(Hash), certThumbPrint = "00FF" },
                new { action = "SignHash", origin = "https://portal.example", hash = "not base64!", certThumbPrint = UserCert.Thumbprint },
                new { action = "GetHostDetails" });
            Assert.Equal("SDHost Error: Certificate not found by given thumbprint.", answers[0].GetProperty("result").GetString());
            // A hash that isn't valid base64 fails the job with status 0 instead of ending the
            // process.
            Assert.Equal(0, answers[1].GetProperty("status_cd").GetInt32());
            Assert.Equal(1, answers[2].GetProperty("status_cd").GetInt32());
        }
    }
}
