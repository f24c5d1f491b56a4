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
using BouncyOID = Org.BouncyCastle.Asn1;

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
		public virtual byte[] GetEncodedPKCS7(byte[] externalDigest, BouncyOID.Asn1Encodable SignedAttribSet, string digestEncryptionAlgorithmOid, SignatureAttributes sigAttribs)
		{
			// Collection of Hashing Algoritms
			BouncyOID.Asn1EncodableVector digestAlgorithms = new BouncyOID.Asn1EncodableVector();

			// Loop each element of Dictionary variable
			foreach (string element_key in digestalgos.Keys)
			{
				//Add the digestAlgorithm into the digestAlgorithms
				BouncyOID.Asn1EncodableVector digestAlgorithm = new BouncyOID.Asn1EncodableVector();

				// Assign OID
				digestAlgorithm.Add(new BouncyOID.DerObjectIdentifier(element_key));

				// Add Value as NULL
				digestAlgorithm.Add(BouncyOID.DerNull.Instance);

				// Add elememnt to Collection
				digestAlgorithms.Add(new BouncyOID.DerSequence(digestAlgorithm));
			}

			// Create ContentInfo sequence
			BouncyOID.Asn1EncodableVector v;
			// The vector v is reused for several structures and is replaced with a new one before
			// each use.
			v = new BouncyOID.Asn1EncodableVector();

			// Data ContentInfo. https://datatracker.ietf.org/doc/html/rfc5652#section-4
			if (sigAttribs?.signedAttrib?.ContentType == 5)
            {
				// OID.1.2.840.113549.1.7.5
				v.Add(new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.7.5"));
			}
            else
            {
				// OID.1.2.840.113549.1.7.1
				v.Add(new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.7.1"));
			}

			// PKCS7 ContenInfo Sequence
			BouncyOID.DerSequence contentinfo = new BouncyOID.DerSequence(v);

			// Collection of  Certificates https://www.ietf.org/rfc/rfc2630.txt #5.1.2
			v = new BouncyOID.Asn1EncodableVector();
			// Each certificate is parsed back from its DER bytes into an ASN.1 object; as a DER
			// SET the certificates are ordered by encoding, not by chain position.
			foreach (X509Certificate cert in certs)
			{
				// Create ASN1 Input Stream fro Certificate encoded
				var tis = new BouncyOID.Asn1InputStream(new MemoryStream(cert.GetEncoded()));
				// Add the individual Certificate
				v.Add(tis.ReadObject());
			}
			// Create single collection for all certs 
			BouncyOID.DerSet dercertificates = new BouncyOID.DerSet(v);

			// SignerInfo https://www.ietf.org/rfc/rfc2630.txt #5.3
			BouncyOID.Asn1EncodableVector signerinfo = new BouncyOID.Asn1EncodableVector();

			// Add Version. Signers Version
			signerinfo.Add(new BouncyOID.DerInteger(signerversion));
			// IssuerAndSerialNumber identifies the signer's certificate, with the issuer read from
			// the TBS bytes cached in the constructor.
			BouncyOID.Asn1EncodableVector issuerAndSerialNumber = new BouncyOID.Asn1EncodableVector();

			// Add Issuer of Signer Certificate to signingInfo
			issuerAndSerialNumber.Add(CertificateInfo.GetIssuer(tbsSignCert));

			// Add Signer Certificate Serial Number to signingInfo
			issuerAndSerialNumber.Add(new BouncyOID.DerInteger(signCert.SerialNumber));
			// CMS fixes the SignerInfo field order: version, signer ID, digest algorithm, optional
			// signed attributes, signature algorithm, signature.
			signerinfo.Add(new BouncyOID.DerSequence(issuerAndSerialNumber));

			// Hash Signing Algorithm
			v = new BouncyOID.Asn1EncodableVector();
			v.Add(new BouncyOID.DerObjectIdentifier(digestAlgorithmOid));

			// Add Value as NULL
			v.Add(BouncyOID.DerNull.Instance);
			signerinfo.Add(new BouncyOID.DerSequence(v));

			// Added as [0] IMPLICIT; when null, the SignerInfo carries no signed attributes.
			if (SignedAttribSet != null)
			{
				// Add the signerInfo authenticatedAttributes see eContent https://www.ietf.org/rfc/rfc2630.txt #5.1.4
				signerinfo.Add(new BouncyOID.DerTaggedObject(false, 0, SignedAttribSet));
			}

			// Encryption Algorithm
			v = new BouncyOID.Asn1EncodableVector();
			// The signature algorithm OID comes from the caller and is written with NULL
			// parameters.
			v.Add(new BouncyOID.DerObjectIdentifier(digestEncryptionAlgorithmOid));
			
			// Add Value as NULL
			v.Add(BouncyOID.DerNull.Instance);
			signerinfo.Add(new BouncyOID.DerSequence(v));

			if (externalDigest != null)
			{
				// Add the Externally Generated Digest.
				BouncyOID.DerOctetString doDigest = new BouncyOID.DerOctetString(externalDigest);
				// The external signature bytes become the OCTET STRING that closes the SignerInfo.
				signerinfo.Add(doDigest);
			}

			// Create SignedData sequence
			v = new BouncyOID.Asn1EncodableVector();
			// With SignatureAttributes given, its SignedDataVersion is used even when its
			// signedAttrib is null.
			if (sigAttribs != null)
			{
				// Add Signed Data Version to the SignedData
				v.Add(new BouncyOID.DerInteger(sigAttribs.SignedDataVersion));
			}
			else
			{
				v.Add(new BouncyOID.DerInteger(signerversion));
			}
			// Add Digest Algorithms to the SignedData
			v.Add(new BouncyOID.DerSet(digestAlgorithms));
			// Add ContentInfo data to the SignedData
			v.Add(contentinfo);
			// Add Certificates data to the SignedData
			v.Add(new BouncyOID.DerTaggedObject(false, 0, dercertificates));
			// Add SignerInfo elements data to the SignedData
			v.Add(new BouncyOID.DerSet(new BouncyOID.DerSequence(signerinfo)));

			// Create outer ContentInfo sequence
			BouncyOID.Asn1EncodableVector outerv = new BouncyOID.Asn1EncodableVector();

			// Add OID to the outer sequence
			outerv.Add(new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.7.2"));

			// Add SignedData to the outer sequence
			outerv.Add(new BouncyOID.DerTaggedObject(0, new BouncyOID.DerSequence(v)));

			// Encode PKCS7 object
			MemoryStream bOut = new MemoryStream();
			BouncyOID.Asn1OutputStream dout = BouncyOID.Asn1OutputStream.Create(bOut);
			dout.WriteObject(new BouncyOID.DerSequence(outerv));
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
		public BouncyOID.DerSet GetAuthenticatedAttributeSet(byte[] HashToSign, string hashAlgorithm, SignatureAttributes sigAttribs)
		{
			// Add authenticatedAttributes https://www.ietf.org/rfc/rfc5652.txt #11.1 #11.2 and #11.3
			BouncyOID.Asn1EncodableVector attribute = new BouncyOID.Asn1EncodableVector();

			// Contetent Type
			BouncyOID.Asn1EncodableVector v1 = new BouncyOID.Asn1EncodableVector();
			// Each attribute is built by hand as SEQUENCE { OID, SET { value } }, the same shape
			// the Cms.Attribute objects below produce.
			v1.Add(BouncyOID.Pkcs.PkcsObjectIdentifiers.Pkcs9AtContentType);

			// Content Type ID
			if (sigAttribs?.signedAttrib?.ContentType == 5)
			{
				// OID.1.2.840.113549.1.7.5
				v1.Add(new BouncyOID.DerSet(new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.7.5")));
			}
			else
			{
				// OID.1.2.840.113549.1.7.1
				v1.Add(new BouncyOID.DerSet(new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.7.1")));
			}

			// Add attribute ContentType
			attribute.Add(new BouncyOID.DerSequence(v1));

			// Add attribute MessageDigest
			v1 = new BouncyOID.Asn1EncodableVector();

			// Message Digest Object ID
			v1.Add(BouncyOID.Pkcs.PkcsObjectIdentifiers.Pkcs9AtMessageDigest);

			// Message Digest Value
			v1.Add(new BouncyOID.DerSet(new BouncyOID.DerOctetString(HashToSign)));

			// Add attribute MessageDigest
			attribute.Add(new BouncyOID.DerSequence(v1));

			// Check requirements for Signed Time attribute is required
			if (sigAttribs?.signedAttrib?.SigningTime == true)
			{
				// Add SigningTime see RFC 3126. CAdES-BES specifications requires SigningTime be added as part of SignedAttributes
				attribute.Add(new BouncyOID.Cms.Attribute(BouncyOID.Pkcs.PkcsObjectIdentifiers.Pkcs9AtSigningTime, new BouncyOID.DerSet(new BouncyOID.DerUtcTime(DateTime.Now, TwoDigitYearMax))));
			}

			// SignaturePolicyHash, SignaturePolicyID and SignaturePolicyUrl must all be set; a
			// null hash makes HexStringToByteArray throw on hex.Length.
			if (sigAttribs?.signedAttrib?.SignaturePolicy == true)
			{
				// Convert policy hash from hex
				byte[] policyHash = HexStringToByteArray(sigAttribs.signedAttrib.SignaturePolicyHash);

				// Create SigPolicyQualifierInfo
				BouncyOID.Esf.SigPolicyQualifierInfo qualInfo = new BouncyOID.Esf.SigPolicyQualifierInfo(
					new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.9.16.5.1"), new BouncyOID.DerIA5String(sigAttribs.signedAttrib.SignaturePolicyUrl));

				// Create OtherHashAlgAndValue
				BouncyOID.Esf.OtherHashAlgAndValue otherHashAlgAndValue = new BouncyOID.Esf.OtherHashAlgAndValue(
					new BouncyOID.X509.AlgorithmIdentifier(new BouncyOID.DerObjectIdentifier(CryptoConfig.MapNameToOID(sigAttribs.signedAttrib.SignaturePolicyHashAlg))), new BouncyOID.DerOctetString(policyHash));

				// Create SignaturePolicyId
				BouncyOID.Esf.SignaturePolicyId signaturePolicyId = new BouncyOID.Esf.SignaturePolicyId(
					BouncyOID.DerObjectIdentifier.GetInstance(new BouncyOID.DerObjectIdentifier(sigAttribs.signedAttrib.SignaturePolicyID)), otherHashAlgAndValue, qualInfo);

				// Create SignaturePolicyIdentifier
				BouncyOID.DerObjectIdentifier policyIdentifierOid = new BouncyOID.DerObjectIdentifier("1.2.840.113549.1.9.16.2.15");

				// Add Attribute
				attribute.Add(new BouncyOID.Cms.Attribute(policyIdentifierOid, new BouncyOID.DerSet(signaturePolicyId)));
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
				BouncyOID.X509.TbsCertificateStructure tbsCertificate = BouncyOID.X509.TbsCertificateStructure.GetInstance(tbsSignCert);
				// The issuer is wrapped as a single GeneralName, paired with the serial number,
				// inside EssCertIDv2.
				BouncyOID.X509.IssuerSerial issuerSerial = new BouncyOID.X509.IssuerSerial(new BouncyOID.X509.GeneralNames(new BouncyOID.X509.GeneralName(tbsCertificate.Issuer)), tbsCertificate.SerialNumber);

				// Create CertID for CertificateV2
				BouncyOID.Ess.SigningCertificateV2 sc2 = new BouncyOID.Ess.SigningCertificateV2(
					new BouncyOID.Ess.EssCertIDv2(new BouncyOID.X509.AlgorithmIdentifier(new BouncyOID.DerObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm))), hash, issuerSerial));
				// Add SigningCertificateV2
				attribute.Add(new BouncyOID.Cms.Attribute(BouncyOID.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2, new BouncyOID.DerSet(sc2)));
			}

			// Return as Set
			return new BouncyOID.DerSet(attribute);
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
