using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;         //System.Text.Json.dll
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace BridaZo.Browser.Extension
{
    public class MSCertDownloader
    {
        private static String Uid;
        private static RSACryptoServiceProvider RSAGenKeyPair;

        /// <summary>
        /// To Generate Cert Request as per Certifying Authority given Subject Name and Signature algorithm
        /// </summary>
        /// <param name="subjectDistinguishedName">Subject Distinguished Name for Certificate Enrollment as Example below:
        /// Example Param Value: 
        /// CN= SAMPLE USER, O=Example Org, OU=Operations, C=IN
        /// </param>
        /// <param name="keyBits">key Bits</param>
        /// <param name="HashAlgorithm">Hash Algorithm</param>
        /// <returns>Transaction Response</returns>
        public static TxnResp GenCertSignRequest(string ProviderName, string subjectDistinguishedName, int keyBits, string HashAlgorithm, string UsrExtensions)
        {
            var txnResp = new TxnResp() { IsSuccess = true };
            try
            {
                CSRInfo csrInfo = new CSRInfo();
                string strCN = new X509Name(subjectDistinguishedName).GetValueList(X509Name.CN).First();

                Uid = Guid.NewGuid().ToString();

                byte[] certReqData;
                CspParameters cspparam = new CspParameters(Convert.ToInt32(Tools.HKLM_GetString(@"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Defaults\Provider\\" + ProviderName, "Type")), ProviderName, Uid);
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) // Mono persists a CSP key by exporting it
                    cspparam.Flags |= CspProviderFlags.UseNonExportableKey;
                RSAGenKeyPair = new RSACryptoServiceProvider(keyBits, cspparam);
                certReqData = GeneratePkcs10(RSAGenKeyPair,subjectDistinguishedName, HashAlgorithm,UsrExtensions);
                csrInfo.CSR = Convert.ToBase64String(certReqData);
                csrInfo.OS = Tools.FriendlyOSName();
                if (IntPtr.Size == 8)
                {
                    csrInfo.OSPlatform = "64 Bit";
                }
                else if (IntPtr.Size == 4)
                {
                    csrInfo.OSPlatform = "32 Bit";
                }
                csrInfo.Make = null; //nullify to optimize response So TPM Manufacturer can be null in payload
                csrInfo.Model = null; //TPM Model Name //nullify to optimize response So TPM Manufacturer can be null in payload
                csrInfo.SerialNumber = null; //nullify to optimize response So Host Serial Number can be null in payload
                txnResp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize(csrInfo, Tools.RelaxedJsonEscaping); // csrInfo with Platform
                Tools.WriteLog("CSR for " + subjectDistinguishedName + " generated successfully.");
            }
            catch (Exception ex)
            {
                txnResp = new TxnResp();
                txnResp.IsSuccess = false;
                txnResp.TxnOutcome = ex.Message;
                Tools.WriteLog($"GenCertSignRequest Exception: {ex}");
            }
            return txnResp;
        }

        /// <summary>
        /// Generate Pkcs10 Certificate Request
        /// </summary>
        /// <param name="rsa">RSA Key Container</param>
        /// <param name="subjectDistinguishedName">Subject Distinguished Name</param>
        /// <param name="hashAlgorithm">Hash Algorithm</param>
        /// <returns>Generated Pkcs10 Certificate Request as bytes</returns>
        private static byte[] GeneratePkcs10(RSACryptoServiceProvider rsa, string subjectDistinguishedName, string hashAlgorithm, string UsrExtensions)
        {
            var subjectPublicKeyInfo = rsa.ExportParameters(false); //AsymmetricKeyParameter

            var modulus = new BigInteger(1, subjectPublicKeyInfo.Modulus);
            var exponent = new BigInteger(1, subjectPublicKeyInfo.Exponent);
            var publicKey = new RsaKeyParameters(false, modulus, exponent);

            string pkcsSignatureAlg = null;
            switch (hashAlgorithm)
            {
                case "SHA1":
                    pkcsSignatureAlg = PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id;
                    break;
                case "SHA256":
                    pkcsSignatureAlg = PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id;
                    break;
                case "SHA384":
                    pkcsSignatureAlg = PkcsObjectIdentifiers.Sha384WithRsaEncryption.Id;
                    break;
                case "SHA512":
                    pkcsSignatureAlg = PkcsObjectIdentifiers.Sha512WithRsaEncryption.Id;
                    break;
            }

            //1. Parse Extensions string in Additional Extention from UsrExtensions
            DerSet attributes = null;
            if (!string.IsNullOrEmpty(UsrExtensions))
            {
                attributes = CertUtils.GetCSRExtensionDerSet(UsrExtensions);
            }

            {
                var subject = new X509Name(subjectDistinguishedName);
                var csr = new Pkcs10CertificationRequestDelaySigned(pkcsSignatureAlg, subject, publicKey, attributes);
                byte[] sig = rsa.SignData(csr.GetDataToSign(), hashAlgorithm);
                csr.SignRequest(new DerBitString(sig));

                return csr.GetDerEncoded();
            }
        }

        /// <summary>
        /// Import PKCS#7 Signed Response Cert from Certifying Authority Produced in Response to CSR into MS Cert Store
        /// </summary>
        /// <param name="strImportCertPL">Base64 encoded import payload holding the user certificate and the trust chain provided by the Certifying Authority.</param>
        /// <returns></returns>
        public static TxnResp ImportCertificate(string ProviderName, string CertIssuer, string strImportCertPL)
        {
            var txnResp = new TxnResp() { IsSuccess = true }; //By Default
            var importCertResp = new ImportCertResp();
		bool IsReceivedUserCertFromCA = false;

            try
            {
                strImportCertPL = Encoding.UTF8.GetString(System.Convert.FromBase64String(strImportCertPL));
                var importCertPL = System.Text.Json.JsonSerializer.Deserialize<ImportCertReq>(strImportCertPL);

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    if(string.IsNullOrEmpty(importCertPL?.UserCertB64))
                    {
                        IsReceivedUserCertFromCA = true;
                        importCertResp.IsSuccessUserCertImport = false;
                        importCertResp.UserCertImportOutcome = "User Certificate not present in Import Certificate Payload.";
                    }
                    else
                    {
                        // Read the certificate from the payload
                        X509Certificate2 aCert = new X509Certificate2(System.Convert.FromBase64String(importCertPL.UserCertB64));

                        //2. Check aCert.Issuer contains CertIssuer
                        if (!aCert.Issuer.Contains(CertIssuer))
                        {
                            //No need to import Certificate as it won't be used.
                            txnResp.IsSuccess = false;
                            txnResp.TxnOutcome = "Certificate Import failed. Certificate Issuer is different than Certifying Authority enabled in BridaZo Browser Extension for Certificate Enrollment/Download. Contact your Certifying Authority.";
                            return txnResp;
                        }

                        X509Certificate2 aCertWithPvtKey = aCert.CopyWithPrivateKey(RSAGenKeyPair);
                        // Add to the store.
                        store.Add(aCertWithPvtKey);
                        store.Add(aCert); //to enable point of record
                        importCertResp.IsSuccessUserCertImport = true;
                        importCertResp.UserCertImportOutcome = "Certificate Imported Successfully in Certificate Store.";
                        // Close the store.
                        store.Close();
                    }

                    //1. Add root certificate to the CA store.
                    //2. Add all certificates(except root certificate) to the Intermediate Certificate Authorities store.
                    if (importCertPL?.TrustChainB64 != null && importCertPL.TrustChainB64.Count > 0)
                    {
                        //This was Added later as Linux Native Host UI unavailable. So if UserCert not received we need to pull it out of TrustChain Array first.
                        //we have importCertReq.TrustChainB64[0] as new ImportPayload.UserCert
                        if (IsReceivedUserCertFromCA)
                        {
                            importCertPL.UserCertB64 = importCertPL.TrustChainB64[0];
                        }

                        var trustChainElements = TryBuildCertificateChain(importCertPL);
                        var trustChainElementsCount = trustChainElements != null ? trustChainElements.Count() : 0;

                        Tools.WriteLog($"Import payload has {importCertPL.TrustChainB64.Count} certificate(s). Trust certificate chain built has {trustChainElementsCount} certificate(s) including user certificate.");

                        if (trustChainElements != null && trustChainElementsCount > 0)
                        {
                            // import root cert
                            try
                            {
                                using (var aRootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                                {
                                    aRootStore.Open(OpenFlags.ReadWrite);
                                    aRootStore.Add(trustChainElements.LastOrDefault().Certificate);
                                    aRootStore.Close();
                                    importCertResp.TrustChainImportCount++;
                                    importCertResp.TrustChainImportOutcome = "Root Certificate Imported Successfully in Certificate Store.";
                                }
                            }
                            catch(Exception ex)
                            {
                                importCertResp.TrustChainImportOutcome = "Error while importing Root Certificate in Certificate Store: " + ex.Message;
                                Tools.WriteLog("MSCertDownloader :: Import Root Cert: Error: " + ex.Message + Environment.NewLine);
                            }

                            // import intermidate cert
                            try
                            {
                                using (var aIntermediateStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
                                {
                                    aIntermediateStore.Open(OpenFlags.ReadWrite);
                                    // Add certificate chain
                                    // The first element of the chain is itself, so it is skipped
                                    var certsImported = 0;
                                    if (IsReceivedUserCertFromCA)
                                    {
                                        for (var i = 0; i < trustChainElements.Count() - 1; i++)
                                        {
                                            var aCertChain = trustChainElements.ElementAtOrDefault(i);
                                            aIntermediateStore.Add(aCertChain.Certificate);
                                            certsImported++;
                                            importCertResp.TrustChainImportCount++;
                                        }
                                    }
                                    else
                                    {
                                        for (var i = 1; i < trustChainElements.Count() - 1; i++)
                                        {
                                            var aCertChain = trustChainElements.ElementAtOrDefault(i);
                                            aIntermediateStore.Add(aCertChain.Certificate);
                                            certsImported++;
                                            importCertResp.TrustChainImportCount++;
                                        }
                                    }
                                    aIntermediateStore.Close();
                                    importCertResp.TrustChainImportOutcome = importCertResp.TrustChainImportOutcome + $" {certsImported} CA Certificate(s) Imported Successfully in Certificate Store.";
                                }
                            }
                            catch(Exception ex)
                            {
                                importCertResp.TrustChainImportOutcome = importCertResp.TrustChainImportOutcome + " Error while importing CA Certificate(s) in Certificate Store: " + ex.Message;
                            }
                        }
                        else
                        {
                            importCertResp.TrustChainImportOutcome = importCertResp.TrustChainImportOutcome + " Failed to build Trust Certificate Chain.";
                        }
                    }

                    txnResp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize(importCertResp);
                }
            }
            catch (Exception ex)
            {
                txnResp = new TxnResp();
                txnResp.IsSuccess = false;
                txnResp.TxnOutcome = ex.Message;
                Tools.WriteLog($"ImportCertificate Exception: {ex}");
            }

            return txnResp;
        }

        /// <summary>
        /// Try to Build Certificate From Bas64 Trust Chain and return ChainElements
        /// </summary>
        /// <param name="importCertPL"></param>
        /// <returns></returns>
        public static IEnumerable<X509ChainElement> TryBuildCertificateChain(ImportCertReq importCertPL)
        {
            using X509Chain xchain = new X509Chain();
            foreach (var cert in importCertPL.TrustChainB64.Select(x => new X509Certificate2(System.Convert.FromBase64String(x))))
            {
                xchain.ChainPolicy.ExtraStore.Add(cert);
            }
            xchain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            xchain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;

            var aCert = new X509Certificate2(System.Convert.FromBase64String(importCertPL.UserCertB64));
            var verified = xchain.Build(aCert);
            // A root that is not yet trusted is built all the same: this import adds it to the Root store
            if (!verified && xchain.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.UntrustedRoot))
            {
                return null;
            }

            return xchain.ChainElements.Cast<X509ChainElement>().ToList();
        }
    }
}
