/*
 * Signs data with a certificate's RSA private key and builds certificate-request pieces from
 * BouncyCastle ASN.1 types. The two signing methods differ only in input: one hashes a raw message
 * itself, the other takes a digest that is already computed. Subject parts come from the .NET
 * decoded distinguished name. The extension builder turns a JSON settings string into a PKCS#9
 * extension-request attribute set, or into null when it yields no usable subject alternative name.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace BridaZo.Browser.Extension
{
    public class CertUtils
    {
        public static byte[] SignData(byte[] message, X509Certificate2 certificate, string hashAlgorithm)
        {
            // When no RSA private key object comes back, control falls through to the exception
            // below; the key object is disposed once signing ends.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa != null)
            {
                // The message is hashed with the named algorithm, such as SHA256, and signed with
                // PKCS#1 v1.5 padding.
                return rsa.SignData(message, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
            throw new Exception($"Selected Certificate don't have private key or is not accessible.");
        }

        public static byte[] SignHash(byte[] hash, X509Certificate2 certificate, string hashAlgorithm)
        {
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa != null)
            {
                // The input must already be a digest of that algorithm, e.g. 32 bytes for SHA256;
                // it is signed as is, with PKCS#1 v1.5 padding.
                return rsa.SignHash(hash, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
            throw new Exception($"Selected Certificate don't have private key or is not accessible.");
        }

        /// <summary>
        /// The subject's parts as name and value (CN, O, ...), one a line and unquoted, so a value may hold a comma or an equals sign
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> GetSubjectParts(X509Certificate2 certificate)
        {
            // The key is the text before the first '=' and the value is the text after it, so a
            // line CN=a=b gives CN and a=b; Trim also drops any carriage return left over from
            // splitting on '\n'.
            return certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUseQuotes).Split('\n')
                .Select(x => new KeyValuePair<string, string>(x.Split('=')[0].Trim(), x.Substring(x.IndexOf('=') + 1).Trim()));
        }

        /// <summary>
        /// Reads the JSON's SubjectAlternativeName field, a ';'-separated list of TYPE=value
        /// entries, and returns a set holding one extensionRequest attribute, in the form a CSR's
        /// attributes take.
        /// </summary>
        public static DerSet? GetCSRExtensionDerSet(string? UsrExtensions)
        {
            var csrExtDict = new Dictionary<DerObjectIdentifier, X509Extension>();
            CSRExtensions? extensions = JsonSerializer.Deserialize<CSRExtensions>(UsrExtensions);

            int genNamesCount = 0;
            if (!string.IsNullOrEmpty(extensions?.SubjectAlternativeName))
            {
                // Each entry splits on its first '=' only, so a value may contain '='; entries
                // without '=' are dropped. For "DNSName=host;URI=u;x" this yields two pairs.
                var altNameToValue = extensions.SubjectAlternativeName.Split(";").Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
                    .Select(x => new KeyValuePair<string, string>(x[0].Trim(), x[1].Trim()));
                // Sized for every pair. Recognized types fill slots from index 0 in order and
                // unrecognized ones leave the slots at the end unused, so Take(genNamesCount)
                // keeps only the filled ones.
                var altNameStruct = new GeneralName[altNameToValue.Count()];
                foreach (var nameVal in altNameToValue)
                {
                    // Type names match case-insensitively; any type other than these three is
                    // skipped without notice.
                    switch (nameVal.Key.ToUpper())
                    {
                        case "RFC822NAME":
                            altNameStruct[genNamesCount++] = new GeneralName(GeneralName.Rfc822Name, nameVal.Value);
                            break;
                        case "DNSNAME":
                            altNameStruct[genNamesCount++] = new GeneralName(GeneralName.DnsName, new DerIA5String(nameVal.Value));
                            break;
                        case "URI":
                            altNameStruct[genNamesCount++] = new GeneralName(GeneralName.UniformResourceIdentifier, new DerIA5String(nameVal.Value));
                            break;
                    }
                }
                var altName = new GeneralNames(altNameStruct.Take(genNamesCount).ToArray());
                // The subject alternative name extension is marked critical.
                csrExtDict.Add(X509Extensions.SubjectAlternativeName, new X509Extension(true, new DerOctetString(altName)));
            }

            // Covers both an absent field and a list with no recognized types, so no attribute
            // with an empty name list is ever built.
            if (genNamesCount == 0)
                return null;

            var extns = new X509Extensions(csrExtDict);
            var extndStruct = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extns));
            DerSet extensionSet = new DerSet(extndStruct);
            return extensionSet;
        }
    }        
}
