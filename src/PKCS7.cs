/*
 * Builds a PKCS#7/CMS SignedData structure from BouncyCastle ASN.1 parts, around a signature value
 * produced outside this class. A PKCS7 instance takes the signer's chain (signer first) and a hash
 * algorithm name, which fix the digest OID, the certificate set and the signer identity for every
 * later call. GetAuthenticatedAttributeSet turns the content hash and the SignedAttributes flags
 * into the signed-attribute SET. GetEncodedPKCS7 then embeds that set, the chain and the external
 * signature bytes in the outer ContentInfo. Both calls should get the same SignatureAttributes so
 * their content type OIDs match. The inner ContentInfo carries only an OID and no content, so the
 * result is detached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Asn1 = Org.BouncyCastle.Asn1;

namespace BridaZo.Browser.Extension
{
	/// <summary>
	/// Generic result wrapper holding a success flag, outcome text and a payload of any type.
	/// </summary>
	public class TxnRespWithObj<T>
	{
		public bool IsSuccess {get; set;}
		public string TxnOutcome {get; set;}
		public T RespObj { get; set; }
	}

	public class SignatureAttributes
	{
		/// <summary>
		/// Written as the SignedData version only when this object is passed to GetEncodedPKCS7;
		/// otherwise signerversion (1) is used.
		/// </summary>
		public int SignedDataVersion { get; set; } = 1;
		public SignedAttributes signedAttrib { get; set; }
	}

	public class SignedAttributes
	{
		/// <summary>
		/// Each flag adds one optional attribute in GetAuthenticatedAttributeSet; content type and
		/// message digest are always added.
		/// </summary>
		public bool SigningTime { get; set; }
		public bool SigningCertificateV2 { get; set; }
		public bool SignaturePolicy { get; set; }
		/// <summary>
		/// Only the value 5 is tested: 5 selects OID 1.2.840.113549.1.7.5, and any other value,
		/// including the default 1, selects 1.2.840.113549.1.7.1.
		/// </summary>
		public int ContentType { get; set; } = 1;
		public string SignaturePolicyID { get; set; }
		/// <summary>
		/// Hex text, converted by HexStringToByteArray; it must have an even length and is required
		/// whenever SignaturePolicy is true.
		/// </summary>
		public string SignaturePolicyHash { get; set; }
		public string SignaturePolicyUrl { get; set; }
		/// <summary>
		/// A .NET algorithm name, turned into an OID by CryptoConfig.MapNameToOID.
		/// </summary>
		public string SignaturePolicyHashAlg { get; set; } = "SHA256";
	}

	/// <summary>
	/// Pairs a base64 certificate with the SCSN value.
	/// </summary>
	public class SelCertAndSCSNPkcs11Resp
	{
		public string CertB64 { get; set; }
		public string SCSN { get; set; }
	}

	public class PKCS7
	{
		/// <summary>
		/// Used twice, in the SignedData digestAlgorithms set and in the SignerInfo
		/// digestAlgorithm, so both name the same hash.
		/// </summary>
		private string digestAlgorithmOid;
		/// <summary>
		/// Serves as a set of OIDs: only the keys are read, each becoming one AlgorithmIdentifier
		/// with NULL parameters.
		/// </summary>
		private Dictionary<string, Object> digestalgos;
		private List<X509Certificate> certs;
		private X509Certificate signCert;
		private byte[] tbsSignCert;
		/// <summary>
		/// Written as the SignerInfo version, and as the SignedData version when no
		/// SignatureAttributes are given.
		/// </summary>
		int signerversion = 1;
		/// <summary>
		/// UTCTime stores two-digit years, and this bound makes them resolve to years no later than
		/// 2049.
		/// </summary>
		readonly int TwoDigitYearMax = 2049;

		/// <summary> 
		/// Constructor for building a signature.
		/// Keeps the signer's certificate chain and the hashing algorithm.
		/// </summary>
		/// <param name="certChain">Signers certificate chain, signer certificate first</param>
		/// <param name="hashAlgorithm">Name of the hashing algorithm</param>
		public PKCS7(ICollection<X509Certificate> certChain, string hashAlgorithm)
		{
			// Get Digest Algorithm OID
			digestAlgorithmOid = System.Security.Cryptography.CryptoConfig.MapNameToOID(hashAlgorithm);

			// Signer Version is 1
			signerversion = 1;

			// Clone Signers Certificate Chain
			certs = new List<X509Certificate>(certChain);

			// Initialize Hash Algorithms list with given Hashing Algorithm
			digestalgos = new Dictionary<string, Object>();
			// MapNameToOID returns null for an unknown name, and a null dictionary key throws, so
			// an unrecognised hash name fails here in the constructor.
			digestalgos[digestAlgorithmOid] = null;

			// Signer Certificate
			signCert = certs[0];

			// Signer TBS
			tbsSignCert = signCert.GetTbsCertificate();
		}

		/// <summary>
		/// Gets the bytes for the PKCS#7 SignedData Object built around an externally computed signature.
		/// </summary>
		/// <param name="externalDigest">the signature value computed externally</param>
		/// <param name="SignedAttribSet">the signed attributes, if any</param>
		/// <param name="digestEncryptionAlgorithmOid">the OID of the signing algorithm</param>
		/// <param name="sigAttribs">signature options such as content type and SignedData version</param>
		/// <returns>the bytes for the PKCS7-Signed data</returns>
		public virtual byte[] GetEncodedPKCS7(byte[] externalDigest, Asn1.Asn1Encodable SignedAttribSet, string digestEncryptionAlgorithmOid, SignatureAttributes sigAttribs)
		{
			// Collection of Hashing Algoritms
			Asn1.Asn1EncodableVector digestAlgorithms = new Asn1.Asn1EncodableVector();

			// Loop each element of Dictionary variable
			foreach (string element_key in digestalgos.Keys)
			{
				//Add the digestAlgorithm into the digestAlgorithms
				Asn1.Asn1EncodableVector digestAlgorithm = new Asn1.Asn1EncodableVector();

				// Assign OID
				digestAlgorithm.Add(new Asn1.DerObjectIdentifier(element_key));

				// Add Value as NULL
				digestAlgorithm.Add(Asn1.DerNull.Instance);

				// Add elememnt to Collection
				digestAlgorithms.Add(new Asn1.DerSequence(digestAlgorithm));
			}

			// Create ContentInfo sequence
			Asn1.Asn1EncodableVector v;
			// The vector v is reused for several structures and is replaced with a new one before
			// each use.
			v = new Asn1.Asn1EncodableVector();

			// Data ContentInfo. https://datatracker.ietf.org/doc/html/rfc5652#section-4
			if (sigAttribs?.signedAttrib?.ContentType == 5)
            {
				// OID.1.2.840.113549.1.7.5
				v.Add(new Asn1.DerObjectIdentifier("1.2.840.113549.1.7.5"));
			}
            else
            {
				// OID.1.2.840.113549.1.7.1
				v.Add(new Asn1.DerObjectIdentifier("1.2.840.113549.1.7.1"));
			}

			// PKCS7 ContenInfo Sequence
			Asn1.DerSequence contentinfo = new Asn1.DerSequence(v);

			// Collection of  Certificates https://www.ietf.org/rfc/rfc2630.txt #5.1.2
			v = new Asn1.Asn1EncodableVector();
			// Each certificate is parsed back from its DER bytes into an ASN.1 object; as a DER
			// SET the certificates are ordered by encoding, not by chain position.
			foreach (X509Certificate cert in certs)
			{
				// Create ASN1 Input Stream fro Certificate encoded
				var tis = new Asn1.Asn1InputStream(new MemoryStream(cert.GetEncoded()));
				// Add the individual Certificate
				v.Add(tis.ReadObject());
			}
			// Create single collection for all certs 
			Asn1.DerSet dercertificates = new Asn1.DerSet(v);

			// SignerInfo https://www.ietf.org/rfc/rfc2630.txt #5.3
			Asn1.Asn1EncodableVector signerinfo = new Asn1.Asn1EncodableVector();

			// Add Version. Signers Version
			signerinfo.Add(new Asn1.DerInteger(signerversion));
			// IssuerAndSerialNumber identifies the signer's certificate, with the issuer read from
			// the TBS bytes cached in the constructor.
			Asn1.Asn1EncodableVector issuerAndSerialNumber = new Asn1.Asn1EncodableVector();

			// Add Issuer of Signer Certificate to signingInfo
			issuerAndSerialNumber.Add(CertificateInfo.GetIssuer(tbsSignCert));

			// Add Signer Certificate Serial Number to signingInfo
			issuerAndSerialNumber.Add(new Asn1.DerInteger(signCert.SerialNumber));
			// CMS fixes the SignerInfo field order: version, signer ID, digest algorithm, optional
			// signed attributes, signature algorithm, signature.
			signerinfo.Add(new Asn1.DerSequence(issuerAndSerialNumber));

			// Hash Signing Algorithm
			v = new Asn1.Asn1EncodableVector();
			v.Add(new Asn1.DerObjectIdentifier(digestAlgorithmOid));

			// Add Value as NULL
			v.Add(Asn1.DerNull.Instance);
			signerinfo.Add(new Asn1.DerSequence(v));

			// Added as [0] IMPLICIT; when null, the SignerInfo carries no signed attributes.
			if (SignedAttribSet != null)
			{
				// Add the signerInfo authenticatedAttributes see eContent https://www.ietf.org/rfc/rfc2630.txt #5.1.4
				signerinfo.Add(new Asn1.DerTaggedObject(false, 0, SignedAttribSet));
			}

			// Encryption Algorithm
			v = new Asn1.Asn1EncodableVector();
			// The signature algorithm OID comes from the caller and is written with NULL
			// parameters.
			v.Add(new Asn1.DerObjectIdentifier(digestEncryptionAlgorithmOid));
			
			// Add Value as NULL
			v.Add(Asn1.DerNull.Instance);
			signerinfo.Add(new Asn1.DerSequence(v));

			if (externalDigest != null)
			{
				// Add the Externally Generated Digest.
				Asn1.DerOctetString doDigest = new Asn1.DerOctetString(externalDigest);
				// The external signature bytes become the OCTET STRING that closes the SignerInfo.
				signerinfo.Add(doDigest);
			}

			// Create SignedData sequence
			v = new Asn1.Asn1EncodableVector();
			// With SignatureAttributes given, its SignedDataVersion is used even when its
			// signedAttrib is null.
			if (sigAttribs != null)
			{
				// Add Signed Data Version to the SignedData
				v.Add(new Asn1.DerInteger(sigAttribs.SignedDataVersion));
			}
			else
			{
				v.Add(new Asn1.DerInteger(signerversion));
			}
			// Add Digest Algorithms to the SignedData
			v.Add(new Asn1.DerSet(digestAlgorithms));
			// Add ContentInfo data to the SignedData
			v.Add(contentinfo);
			// Add Certificates data to the SignedData
			v.Add(new Asn1.DerTaggedObject(false, 0, dercertificates));
			// Add SignerInfo elements data to the SignedData
			v.Add(new Asn1.DerSet(new Asn1.DerSequence(signerinfo)));

			// Create outer ContentInfo sequence
			Asn1.Asn1EncodableVector outerv = new Asn1.Asn1EncodableVector();

			// Add OID to the outer sequence
			outerv.Add(new Asn1.DerObjectIdentifier("1.2.840.113549.1.7.2"));

			// Add SignedData to the outer sequence
			outerv.Add(new Asn1.DerTaggedObject(0, new Asn1.DerSequence(v)));

			// Encode PKCS7 object
			MemoryStream bOut = new MemoryStream();
			Asn1.Asn1OutputStream dout = Asn1.Asn1OutputStream.Create(bOut);
			dout.WriteObject(new Asn1.DerSequence(outerv));
			// Closing flushes everything into bOut; MemoryStream.ToArray still works after the
			// stream is closed.
			dout.Close();

			return bOut.ToArray();
		}

		/// <summary>
		/// Returns the authenticated attributes of the CMS Signed Data object.
		/// https://datatracker.ietf.org/doc/html/rfc5652#section-11
		/// </summary>
		/// <param name="HashToSign">Hash of the content to be signed</param>
		/// <param name="hashAlgorithm">Hashing Algorithm used for the signing certificate reference</param>
		/// <param name="sigAttribs">Various signature qualifiers</param>
		/// <returns>DerSet</returns>
		public Asn1.DerSet GetAuthenticatedAttributeSet(byte[] HashToSign, string hashAlgorithm, SignatureAttributes sigAttribs)
		{
			// Add authenticatedAttributes https://www.ietf.org/rfc/rfc5652.txt #11.1 #11.2 and #11.3
			Asn1.Asn1EncodableVector attribute = new Asn1.Asn1EncodableVector();

			// Contetent Type
			Asn1.Asn1EncodableVector v1 = new Asn1.Asn1EncodableVector();
			// Each attribute is built by hand as SEQUENCE { OID, SET { value } }, the same shape
			// the Cms.Attribute objects below produce.
			v1.Add(Asn1.Pkcs.PkcsObjectIdentifiers.Pkcs9AtContentType);

			// Content Type ID
			if (sigAttribs?.signedAttrib?.ContentType == 5)
			{
				// OID.1.2.840.113549.1.7.5
				v1.Add(new Asn1.DerSet(new Asn1.DerObjectIdentifier("1.2.840.113549.1.7.5")));
			}
			else
			{
				// OID.1.2.840.113549.1.7.1
				v1.Add(new Asn1.DerSet(new Asn1.DerObjectIdentifier("1.2.840.113549.1.7.1")));
			}

			// Add attribute ContentType
			attribute.Add(new Asn1.DerSequence(v1));

			// Add attribute MessageDigest
			v1 = new Asn1.Asn1EncodableVector();

			// Message Digest Object ID
			v1.Add(Asn1.Pkcs.PkcsObjectIdentifiers.Pkcs9AtMessageDigest);

			// Message Digest Value
			v1.Add(new Asn1.DerSet(new Asn1.DerOctetString(HashToSign)));

			// Add attribute MessageDigest
			attribute.Add(new Asn1.DerSequence(v1));

			// Check requirements for Signed Time attribute is required
			if (sigAttribs?.signedAttrib?.SigningTime == true)
			{
				// Add SigningTime see RFC 3126. CAdES-BES specifications requires SigningTime be added as part of SignedAttributes
				attribute.Add(new Asn1.Cms.Attribute(Asn1.Pkcs.PkcsObjectIdentifiers.Pkcs9AtSigningTime, new Asn1.DerSet(new Asn1.DerUtcTime(DateTime.Now, TwoDigitYearMax))));
			}

			// SignaturePolicyHash, SignaturePolicyID and SignaturePolicyUrl must all be set; a
			// null hash makes HexStringToByteArray throw on hex.Length.
			if (sigAttribs?.signedAttrib?.SignaturePolicy == true)
			{
				// Convert policy hash from hex
				byte[] policyHash = HexStringToByteArray(sigAttribs.signedAttrib.SignaturePolicyHash);

				// Create SigPolicyQualifierInfo
				Asn1.Esf.SigPolicyQualifierInfo qualInfo = new Asn1.Esf.SigPolicyQualifierInfo(
					new Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.5.1"), new Asn1.DerIA5String(sigAttribs.signedAttrib.SignaturePolicyUrl));

				// Create OtherHashAlgAndValue
				Asn1.Esf.OtherHashAlgAndValue otherHashAlgAndValue = new Asn1.Esf.OtherHashAlgAndValue(
					new Asn1.X509.AlgorithmIdentifier(new Asn1.DerObjectIdentifier(CryptoConfig.MapNameToOID(sigAttribs.signedAttrib.SignaturePolicyHashAlg))), new Asn1.DerOctetString(policyHash));

				// Create SignaturePolicyId
				Asn1.Esf.SignaturePolicyId signaturePolicyId = new Asn1.Esf.SignaturePolicyId(
					new Asn1.DerObjectIdentifier(sigAttribs.signedAttrib.SignaturePolicyID), otherHashAlgAndValue, qualInfo);

				// Create SignaturePolicyIdentifier
				Asn1.DerObjectIdentifier policyIdentifierOid = new Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.15");

				// Add Attribute
				attribute.Add(new Asn1.Cms.Attribute(policyIdentifierOid, new Asn1.DerSet(signaturePolicyId)));
			}

			// Check requirements for signed attribute SigningCertificateV2 is required for CAdES-BES. RFC 5816.
			// https://datatracker.ietf.org/doc/html/rfc5816
			if (sigAttribs?.signedAttrib?.SigningCertificateV2 == true)
			{
				// Add Signed Attribute SigningCertificateV2
				// Create SigningCertificateV2
				byte[] hash = System.Security.Cryptography.HashAlgorithm.Create(hashAlgorithm).ComputeHash(signCert.GetEncoded());
				// The cached TBS bytes are parsed again to get the issuer name and serial number
				// for the IssuerSerial reference.
				Asn1.X509.TbsCertificateStructure tbsCertificate = Asn1.X509.TbsCertificateStructure.GetInstance(tbsSignCert);
				// The issuer is wrapped as a single GeneralName, paired with the serial number,
				// inside EssCertIDv2.
				Asn1.X509.IssuerSerial issuerSerial = new Asn1.X509.IssuerSerial(new Asn1.X509.GeneralNames(new Asn1.X509.GeneralName(tbsCertificate.Issuer)), tbsCertificate.SerialNumber);

				// Create CertID for CertificateV2
				Asn1.Ess.SigningCertificateV2 sc2 = new Asn1.Ess.SigningCertificateV2(
					new Asn1.Ess.EssCertIDv2(new Asn1.X509.AlgorithmIdentifier(new Asn1.DerObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm))), hash, issuerSerial));
				// Add SigningCertificateV2
				attribute.Add(new Asn1.Cms.Attribute(Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2, new Asn1.DerSet(sc2)));
			}

			// Return as Set
			return new Asn1.DerSet(attribute);
		} // GetAuthenticatedAttributeSet

		/// <summary>
		/// Reads two characters at each even index; for example "0aFF" gives indexes 0 and 2, so
		/// the result is 0x0A, 0xFF. An empty string gives an empty array, and an odd length such
		/// as "abc" throws at Substring(2, 2).
		/// </summary>
		public static byte[] HexStringToByteArray(string hex)
		{
			// Take every even index and convert each pair of hex digits into a byte
			return Enumerable.Range(0, hex.Length)
							 .Where(x => x % 2 == 0)
							 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
							 .ToArray();
		}
	}

}
