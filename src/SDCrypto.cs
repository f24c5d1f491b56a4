using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security.Certificates;
using System.Resources;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using static Org.BouncyCastle.Asn1.Pkcs.PrivateKeyInfo;


namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Extensions to be included in CSR's
    /// </summary>
    public class CSRExtensions
    {
        public string? SubjectAlternativeName { get; set; }
    }

    /// <summary>
    /// returned by Token class for CertificateSigning Resonse to client
    /// </summary>
    public class CSRInfo
    {
        public string? CSR { get; set; }
        public string? OS { get; set; }
        public string? OSPlatform { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
    }

    /// <summary>
    /// Class to receive certificate details after issuance by the Certificate Authority or test certificates signed locally
    /// </summary>
    public class ImportCertReq
    {
        public string? UserCertB64 { get; set; }
        public List<string>? TrustChainB64 { get; set; }
    }

    /// <summary>
    /// Response when certificate is uploaded
    /// </summary>
    public class ImportCertResp
    {
        public bool IsSuccessUserCertImport { get; set; } = false;
        public string? UserCertImportOutcome { get; set; } = "";
        public int TrustChainImportCount { get; set; } = 0;
        public string? TrustChainImportOutcome { get; set; }
    }

    /// <summary>
    /// Attributes of the selected certificate
    /// </summary>
    public class SelCertAttribs
    {
        public string? SelCertSubject { get; set; }
        public string? CertThumbPrint { get; set; }
        public string? PublicKey { get; set; }
        public string? Cert { get; set; }
        public string? eMail { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ExpDate { get; set; }  
    }

    /// <summary>
    /// Object to return details of selected certificate in getcertifciate function to the calling program
    /// </summary>
    public class SelCertResp
    {      
        public bool IsSuccess { get; set; } = false;
        public X509Certificate2? SelCertficate { get; set; }
        public string? TxnOutcome { get; set; }
    }

    /// <summary>
    /// List all certificates
    /// </summary>
    public class GetCertificatesAttribs
    {
        public string? CertThumbprint { get; set; }
        public string? CertName { get; set; }
        public string? CertExp { get; set; }
        public string? CertOrg { get; set; }
        public string? CertEMail { get; set; }
    }

    /// <summary>
    /// Signature Params
    /// </summary>
    public class XMLSignParms
    {
        public string? CanonicalizationMethod { get; set; } = "http://www.w3.org/2001/10/xml-exc-c14n#";
        public string? SignatureMethod { get; set; } = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public List<XmlReference>? XmlReferences { get; set; }

        public string? X509IncludeOption { get; set; } = "EndCertOnly";

        public bool PreserveWhiteSpacesInXML { get; set; } = false;
        public bool ReturnCompleteSignedXML { get; set; } = true;
    }

    public class XmlReference
    {
        //"" imples complete document
        public string? Uri { get; set; } = "";

        public string? DigestMethod { get; set; } = "http://www.w3.org/2001/04/xmlenc#sha256";

        //Some transforms which can be applied before calculating digest
        public List<string>? Transforms { get; set; } = new List<string> { "http://www.w3.org/2001/10/xml-exc-c14n#" };

    }


    /// <summary>
    /// Smart card details with its certificates
    /// </summary>
    public class SCDetailsResp
    {
        public string?  SerialNumber { get; set; }
        public string? Make { get;  set; }
        public string? Model { get;  set; }
        public string? OS { get;  set; }
        public string? OSPlatform { get; set; }
        public List<CertItem> Certs { get; set; } = new List<CertItem>();
      
    }

    public class CertItem
    {
        public string CertB64 { get; set; } = "";
        public X509KeyUsageFlags x509KeyUsageFlags { get; set; }

    }

}
