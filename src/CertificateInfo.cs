using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Reads parts of a DER encoded certificate
    /// </summary>
    public class CertificateInfo
    {
        /// <summary>
        /// Issuer Name of a DER encoded TBSCertificate, for IssuerAndSerialNumber
        /// </summary>
        public static Asn1Encodable GetIssuer(byte[] tbsCertificate)
        {
            return TbsCertificateStructure.GetInstance(Asn1Object.FromByteArray(tbsCertificate)).Issuer;
        }
    }
}
