/*
 * Loads a PKCS#11 driver DLL from the Windows system folder, opens a read-only session on the slot
 * picked by PKCS11CertDownloader.GetUsableSlot, and reads every X.509 certificate object stored on
 * the token. GetSCDetailsAndCerts returns the token's make, model and serial number with each
 * certificate as Base64 plus its key usage. GetSCCerts instead keeps only non-CA certificates
 * whose chain builds, and returns summary fields for them. Both load and dispose the library on
 * each call and report through a TxnResp whose TxnOutcome holds either JSON or an error message.
 */
namespace BridaZo.Browser.Extension
{
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using Net.Pkcs11Interop.Common;
    using Net.Pkcs11Interop.HighLevelAPI;

    public class PKCS11SCUtils
    {
        /// <summary>
        /// Shared factory set passed to LoadPkcs11Library; search attributes are later built from
        /// the session's own Factories.
        /// </summary>
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// Normalizes the path before comparing, so "C:\Windows\System32\..\x.dll" resolves to
        /// "C:\Windows\x.dll", fails the StartsWith test and is rejected. The Length test also
        /// rejects the folder path itself. The comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool IsInsideLibraryFolder(string path)
        {
            string baseDir = System.IO.Path.GetFullPath(@"C:\Windows\System32\");
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.Length > baseDir.Length && fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success IsSuccess stays true and TxnOutcome is the serialized SCDetailsResp. A
        /// missing driver or any exception sets IsSuccess false and puts a message in TxnOutcome.
        /// </summary>
        public static TxnResp GetSCDetailsAndCerts(string PKCS11Lib)
        {
            TxnResp resp = new TxnResp
            {
                IsSuccess = true
            };

            SCDetailsResp scDetailsResp = new SCDetailsResp();
            try
            {
                // PKCS11Lib is treated as a file name appended to the fixed system folder. A value
                // containing ".." that climbs out of that folder is caught by the check below.
                string? pkcs11LibraryPath = @"C:\Windows\System32\" + PKCS11Lib;
                if (!IsInsideLibraryFolder(pkcs11LibraryPath) || !System.IO.File.Exists(pkcs11LibraryPath))
                {
                    resp.IsSuccess = false;
                    resp.TxnOutcome = $"Required Smartcard driver {pkcs11LibraryPath} not found. Install token drivers and try again.";
                    return resp;
                }

                // The using block unloads the library once the session is closed, including on the
                // return from inside the session block.
                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, pkcs11LibraryPath, AppType.MultiThreaded))
                {

                    // If no slot is returned, the next call throws a NullReferenceException and
                    // the catch reports its message.
                    ISlot? usableSlot = PKCS11CertDownloader.GetUsableSlot(pkcs11Library);
                    ITokenInfo? tokenInfo = usableSlot.GetTokenInfo();
                    // Token info fields can carry trailing NUL padding, which is stripped from
                    // make and model; SerialNumber is passed through as read.
                    scDetailsResp.Make = tokenInfo.ManufacturerId.TrimEnd('\0');
                    scDetailsResp.Model = tokenInfo.Model.TrimEnd('\0');
                    scDetailsResp.SerialNumber = tokenInfo.SerialNumber;
                    scDetailsResp.OS = Tools.FriendlyOSName();
                    // Pointer size reflects this process's bitness, so a 32-bit process on 64-bit
                    // Windows reports "32 Bit". Any other size leaves OSPlatform unset.
                    if (IntPtr.Size == 8)
                    {
                        scDetailsResp.OSPlatform = "64 Bit";
                    }
                    else if (IntPtr.Size == 4)
                    {
                        scDetailsResp.OSPlatform = "32 Bit";
                    }
                    using (ISession? session = usableSlot.OpenSession(SessionType.ReadOnly))
                    {

                        // Search template that matches only X.509 certificate objects, so key and
                        // data objects are not returned.
                        List<IObjectAttribute>? attributes = new List<IObjectAttribute>
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                        };

                        // With no matching certificates Certs is never assigned, but the token
                        // details are still serialized and returned as a success.
                        List<IObjectHandle>? certificates = session.FindAllObjects(attributes);
                        if (certificates.Count >= 1)
                        {
                            scDetailsResp.Certs = new List<CertItem>();

                            List<CKA>? certificateAttributes = new List<CKA>
                            {
                                CKA.CKA_VALUE
                            };

                            foreach (IObjectHandle certificateObjectHandle in certificates)
                            {
                                CertItem certItem = new CertItem();
                                // Only CKA_VALUE is requested, so index 0 holds this certificate's
                                // DER bytes.
                                List<IObjectAttribute>? valueAttributes = session.GetAttributeValue(certificateObjectHandle, certificateAttributes);
                                byte[]? derEncodedCert = valueAttributes[0].GetValueAsByteArray();
                                
                                // A certificate that fails to parse throws here, and the catch
                                // then discards everything collected so far.
                                X509Certificate2 x509Certificate2 = new X509Certificate2(derEncodedCert);
                                // Only the first KeyUsage extension is read; when there is none,
                                // x509KeyUsageFlags keeps its default.
                                var usage = x509Certificate2.Extensions.OfType<X509KeyUsageExtension>().ToList();
                                if (usage.Count > 0)
                                {
                                    certItem.x509KeyUsageFlags = usage[0].KeyUsages;
                                }

                                certItem.CertB64 = Convert.ToBase64String(derEncodedCert);
                                scDetailsResp.Certs.Add(certItem);
                            }
                        }

                        // Serialized with the default System.Text.Json options.
                        resp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize(scDetailsResp);
                        return resp;
                    }
                }
            }
            catch(Exception ex)
            {
                // The full exception text goes to the log, while the caller receives only the
                // message.
                resp.IsSuccess = false;
                resp.TxnOutcome = ex.Message;
                Tools.WriteLog($"Exception : {ex.ToString()}");
            }
            return resp;
        }
        /// <summary>
        /// Reads the token the same way as GetSCDetailsAndCerts, but returns a JSON array of
        /// GetCertificatesAttribs for certificates that pass the usage filter and build a chain.
        /// X509RevokeMode sets whether revocation is checked online, offline or not at all.
        /// </summary>
        public static TxnResp GetSCCerts(string PKCS11Lib, X509RevocationMode X509RevokeMode)
        {
            TxnResp resp = new TxnResp
            {
                IsSuccess = true
            };

            var CertsList = new List<GetCertificatesAttribs>();
            
            try
            {
                string? pkcs11LibraryPath = @"C:\Windows\System32\" + PKCS11Lib;
                if (!IsInsideLibraryFolder(pkcs11LibraryPath) || !System.IO.File.Exists(pkcs11LibraryPath))
                {
                    resp.IsSuccess = false;
                    resp.TxnOutcome = $"Required Smartcard driver {pkcs11LibraryPath} not found. Install token drivers and try again.";
                    return resp;
                }

                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, pkcs11LibraryPath, AppType.MultiThreaded))
                {

                    ISlot? usableSlot = PKCS11CertDownloader.GetUsableSlot(pkcs11Library);
                    ITokenInfo? tokenInfo = usableSlot.GetTokenInfo();
                    
                    using (ISession? session = usableSlot.OpenSession(SessionType.ReadOnly))
                    {

                        List<IObjectAttribute>? attributes = new List<IObjectAttribute>
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                        };

                        List<IObjectHandle>? certificates = session.FindAllObjects(attributes);
                        if (certificates.Count >= 1)
                        {
                            List<CKA>? certificateAttributes = new List<CKA>
                            {
                                CKA.CKA_VALUE
                            };

                            foreach (IObjectHandle certificateObjectHandle in certificates)
                            {
                                List<IObjectAttribute>? valueAttributes = session.GetAttributeValue(certificateObjectHandle, certificateAttributes);
                                byte[]? derEncodedCert = valueAttributes[0].GetValueAsByteArray();
                                
                                X509Certificate2 x509Certificate2 = new X509Certificate2(derEncodedCert);
                                var usage = x509Certificate2.Extensions.OfType<X509KeyUsageExtension>().ToList();
                                // A certificate without a KeyUsage extension keeps None and passes
                                // the filter below.
                                var CertUsage = X509KeyUsageFlags.None;
                                if (usage.Count > 0)
                                {
                                    CertUsage = usage[0].KeyUsages;
                                }
                                // Skips CA-style certificates. For example,
                                // DigitalSignature|NonRepudiation passes, while anything with
                                // KeyCertSign or CrlSign set is dropped.
                                if(!CertUsage.HasFlag(X509KeyUsageFlags.KeyCertSign) && !CertUsage.HasFlag(X509KeyUsageFlags.CrlSign))
                                {
                                    using X509Chain ckChain = new X509Chain
                                    {
                                        ChainPolicy =
                                        {
                                            RevocationFlag = X509RevocationFlag.EntireChain,
                                            RevocationMode = X509RevokeMode,
                                            VerificationFlags =
                                                X509VerificationFlags.IgnoreNotTimeValid |
                                                X509VerificationFlags.IgnoreCtlNotTimeValid |
                                                X509VerificationFlags.IgnoreNotTimeNested |
                                                X509VerificationFlags.IgnoreInvalidBasicConstraints |
                                                X509VerificationFlags.IgnoreWrongUsage |
                                                X509VerificationFlags.IgnoreInvalidName |
                                                X509VerificationFlags.IgnoreInvalidPolicy |
                                                X509VerificationFlags.IgnoreEndRevocationUnknown |
                                                X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
                                                X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                                                X509VerificationFlags.IgnoreRootRevocationUnknown
                                        }
                                    };

                                    // The ignore flags cover expiry, usage, name, policy, basic
                                    // constraints and unknown revocation status, so an expired
                                    // certificate can still be listed. Build still fails, and the
                                    // certificate is silently skipped, for an untrusted root or
                                    // for a revoked status when revocation is checked.
                                    if (ckChain.Build(x509Certificate2))
                                    {
                                        // The expiry uses the current culture's abbreviated month
                                        // name. CertEMail comes from the subject's email name.
                                        GetCertificatesAttribs item = new GetCertificatesAttribs
                                        {
                                            CertThumbprint = x509Certificate2.Thumbprint,
                                            CertExp = x509Certificate2.NotAfter.ToString("dd-MMM-yyyy"),
                                            CertEMail = x509Certificate2.GetNameInfo(X509NameType.EmailName, false)
                                        };
                                        // The first CN and the first O entries supply the name and
                                        // organisation; any later entries with the same key are
                                        // ignored.
                                        var subData = CertUtils.GetSubjectParts(x509Certificate2);
                                        item.CertName = subData.FirstOrDefault(p => p.Key == "CN").Value;
                                        item.CertOrg = subData.FirstOrDefault(p => p.Key == "O").Value;
                                        CertsList.Add(item);
                                    }
                                }
                            }
                        }

                        // When no certificate qualifies, the empty list serializes as "[]" and
                        // still reports success.
                        resp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize(CertsList);
                        return resp;
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller receives only the message, while the full exception goes to the log.
                resp.IsSuccess = false;
                resp.TxnOutcome = ex.Message;
                Tools.WriteLog($"Exception : {ex.ToString()}");

            }
            
            return resp;
        }
    }
}
