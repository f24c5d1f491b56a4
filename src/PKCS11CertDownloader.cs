/*
 * Generates an RSA key pair on one plugged-in PKCS#11 token and returns a PKCS#10 request signed
 * on the card. It also imports a returned user certificate and optional trust chain onto the
 * token, and deletes a certificate by its CKA_ID. Each public entry point follows the same path:
 * build a library path under System32 and check it stays inside that folder, load the library
 * through the shared Factories, take the only slot holding a token, open a read-write session, log
 * in and act. Results come back as a TxnResp whose TxnOutcome holds either a message or JSON. Keys
 * and certificates are tied together through CKA_ID and CKA_LABEL: both generated keys get the
 * same GUID-string ID, and an imported certificate copies the ID and label of the private key
 * whose modulus matches its own.
 */
using BridaZo.Browser.Extension;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace BridaZo.Browser.Extension
{

    /// <summary>
    /// Stateless except for the two static fields below; every operation loads the library and
    /// opens its own session, and disposes both before returning.
    /// </summary>
    public class PKCS11CertDownloader
    {
        
        /// <summary>
        /// Shared factory set passed to every LoadPkcs11Library call; attributes and mechanisms are
        /// created through the session's own Factories property instead.
        /// </summary>
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// ImportCertificate tries this PIN first and shows the PIN dialog only when the token
        /// rejects it as incorrect or out of length range. Nothing in this file assigns it.
        /// </summary>
        public static String TokenUserPINGlobal = "";


        /// <summary>
        /// Order matters: an optional PIN change, then a PIN prompt and login, then key generation,
        /// CSR signing and logout. On success TxnOutcome holds CSRInfo JSON with the Base64 DER
        /// request plus OS and token details. On failure IsSuccess is false and TxnOutcome carries
        /// a message.
        /// </summary>
        public static TxnResp GenCertSignRequest(String PKCS11Lib, String subjectDistinguishedName, ulong keyBits, string HashAlgorithm, bool ForceUserPinChangeIfDefault, string UsrExtensions)
        {
            try
            {
                // The caller passes only a file name. A name such as "..\other.dll" resolves to
                // C:\Windows\other.dll, which the next check rejects.
                String tmpPKCS11Lib = @"C:\Windows\System32\" + PKCS11Lib;

                if (!IsPathInsideFolder(tmpPKCS11Lib, @"C:\Windows\System32\"))
                {
                    return (new TxnResp { IsSuccess = false, TxnOutcome = "Required Smartcard driver name " + PKCS11Lib + " is not valid." });
                }

                if (!System.IO.File.Exists(tmpPKCS11Lib))
                {
                    return (new TxnResp { IsSuccess = false, TxnOutcome = "Required Smartcard driver " + tmpPKCS11Lib + " not found. Install token drivers and try again." });
                }

                // Disposing the library at the end of the using block releases it, so each call
                // starts from a fresh load.
                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, tmpPKCS11Lib, AppType.MultiThreaded))
                {
                    // Throws when there is no token or more than one. The general catch below
                    // turns that text into the returned outcome.
                    ISlot pkcs11Slot = GetUsableSlot(pkcs11Library);
                    // Read once before any session is opened. It supplies both the
                    // UserPinToBeChanged flag and the manufacturer, model and serial reported in
                    // the CSR JSON.
                    ITokenInfo tokenInfo = pkcs11Slot.GetTokenInfo();
                    PINChangeInfo pinChangeReq = null;

                    // The PIN change is offered only when the caller asks for it and the token
                    // itself flags its user PIN as still needing a change.
                    if (ForceUserPinChangeIfDefault && tokenInfo.TokenFlags.UserPinToBeChanged)
                    {
                        TxnResp newPin = ShowPINChangeDialog();

                        if (!newPin.IsSuccess)
                        {
                            return (newPin);
                        }
                        // The change dialog returns old and new PIN as JSON in a single string, so
                        // they are parsed back into a PINChangeInfo here.
                        pinChangeReq = JsonSerializer.Deserialize<PINChangeInfo>(newPin.TxnOutcome);
                    }

                    // Read-write is needed both for SetPin and for creating persistent (CKA_TOKEN
                    // true) key objects.
                    using (ISession pkcs11Session = pkcs11Slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadWrite))
                    {

                        if (pinChangeReq != null)
                        {
                            // SetPin runs before any login, using the PINs typed into the change
                            // dialog.
                            pkcs11Session.SetPin(pinChangeReq.OldPin, pinChangeReq.NewPin);
                        }

                        // The login PIN is asked for separately, after any change, so after a
                        // change the user enters the new PIN here.
                        TxnResp tokenUserPIN = ShowPINDialog();

                        if (!tokenUserPIN.IsSuccess)
                        {
                            return (tokenUserPIN);
                        }

                        try
                        {
                            // Some tokens don't throw an exception if already logged in by another process
                            pkcs11Session.Logout();
                        }
                        catch { }
                        // A wrong PIN throws Pkcs11Exception with CKR_PIN_INCORRECT, which the
                        // catch below reports as a short message.
                        pkcs11Session.Login(CKU.CKU_USER, tokenUserPIN.TxnOutcome);

                        // Take the CN value of subjectDistinguishedName as cka_label value
                        String cka_label_value = new X509Name(subjectDistinguishedName).GetValueList(X509Name.CN).First();

                        // Filled by the out parameters of GenerateKeyPair and used together by
                        // GeneratePkcs10: the public key supplies modulus and exponent, the
                        // private key signs.
                        IObjectHandle publicKeyHandle = null;
                        IObjectHandle privateKeyHandle = null;
                        // Generate key pair on card
                        GenerateKeyPair(pkcs11Session, cka_label_value, subjectDistinguishedName, keyBits, out publicKeyHandle, out privateKeyHandle);

                        // Create PKCS#10 CSR
                        byte[] csr = GeneratePkcs10(pkcs11Session, publicKeyHandle, privateKeyHandle, subjectDistinguishedName, UsrExtensions, HashAlgorithm);
                        // Logout is reached only on success. On an exception, disposal of the
                        // session and library still runs through the using blocks.
                        pkcs11Session.Logout();

                        // Prepare CSR Object with CSR Base64 encoded, OS and token info
                        CSRInfo myCsrObj = new CSRInfo();
                        // The DER request from GeneratePkcs10 is Base64 encoded so it can travel
                        // inside the JSON string.
                        myCsrObj.CSR = Convert.ToBase64String(csr);
                        myCsrObj.OS = Tools.FriendlyOSName();
                        // IntPtr.Size is the pointer size of the running process: 8 in a 64-bit
                        // process, 4 in a 32-bit one. Any other size leaves OSPlatform unset.
                        if (IntPtr.Size == 8) // 64 bit machine
                        {
                            myCsrObj.OSPlatform = "64 Bit";
                        }
                        else if (IntPtr.Size == 4) // 32 bit machine
                        {
                            myCsrObj.OSPlatform = "32 Bit";
                        }
                        // Token info text fields are fixed-length, so trailing NUL characters are
                        // stripped. The serial number is copied as is.
                        myCsrObj.Make = tokenInfo.ManufacturerId.TrimEnd('\0');
                        myCsrObj.Model = tokenInfo.Model.TrimEnd('\0');
                        myCsrObj.SerialNumber = tokenInfo.SerialNumber;

                        // The response object from the PIN dialog is reused: its PIN text is
                        // replaced by the CSR JSON before it is returned.
                        tokenUserPIN.TxnOutcome = JsonSerializer.Serialize(myCsrObj, Tools.RelaxedJsonEscaping);

                        Tools.WriteLog("CSR for " + subjectDistinguishedName + " generated successfully.");

                        return (tokenUserPIN);
                    }
                }
            }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception Ex)
            {
                TxnResp errResp = new TxnResp { IsSuccess = false };
                // Only an incorrect PIN and token memory exhaustion get friendly texts. Every
                // other return value passes through the library message.
                if (Ex.RV == CKR.CKR_PIN_INCORRECT)
                {
                    errResp.TxnOutcome = "Token / Smartcard PIN Incorrect";
                } 
                else if (Ex.RV == CKR.CKR_DEVICE_MEMORY)
                {
                    errResp.TxnOutcome = "Token / Smartcard Insufficient Memory.";
                }
                else
                {
                    errResp.TxnOutcome = Ex.Message;
                }
                Tools.WriteLog("GenCertSignRequest Pkcs11Exception: " + Ex.ToString());
                return (errResp);
            }
            catch (Exception Ex)
            {
                Tools.WriteLog("GenCertSignRequest Exception: " + Ex.ToString());
                // Also catches a subject DN without a CN, because First() on an empty CN list
                // throws, as well as the slot-count errors and unsupported key types.
                return (new TxnResp { IsSuccess = false, TxnOutcome = Ex.Message });
            }
        }



        /// <summary>
        /// Reuses the change-PIN form with its new-PIN label and box hidden, so only txtOldPIN is
        /// shown and read. Any dialog result other than OK is treated as a cancel, with IsSuccess
        /// false and a cancel message.
        /// </summary>
        private static TxnResp ShowPINDialog()
        {
            TxnResp pinResp = new TxnResp { IsSuccess = false };
            using (frmChangePIN frmPIN = new frmChangePIN())
            {
                frmPIN.lblNewPIN.Visible = false;
                frmPIN.txtNewPIN.Visible = false;
                if (frmPIN.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pinResp.IsSuccess = true;
                    pinResp.TxnOutcome = frmPIN.txtOldPIN.Text;
                }
                else
                    pinResp.TxnOutcome = "User cancelled Token / Smartcard PIN entry.";
            }
            return pinResp;
        }


        /// <summary>
        /// Shows the full form with the first field relabelled as the current PIN. On OK, both
        /// values are packed as PINChangeInfo JSON so they fit in the single TxnOutcome string.
        /// </summary>
        private static TxnResp ShowPINChangeDialog()
        {
            TxnResp pinResp = new TxnResp { IsSuccess = false };
            using (frmChangePIN frmPIN = new frmChangePIN())
            {
                frmPIN.lblOldPIN.Text = "Current &PIN";
                if (frmPIN.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pinResp.IsSuccess = true;
                    pinResp.TxnOutcome = JsonSerializer.Serialize(new PINChangeInfo { OldPin = frmPIN.txtOldPIN.Text, NewPin = frmPIN.txtNewPIN.Text });
                }
                else
                    pinResp.TxnOutcome = "User cancelled Token / Smartcard PIN change.";
            }
            return pinResp;
        }

        /// <summary>
        /// Requires exactly one slot with a token present. Zero (or a null list) and more than one
        /// both throw, so the caller never has to choose a token.
        /// </summary>
        public static Net.Pkcs11Interop.HighLevelAPI.ISlot GetUsableSlot(IPkcs11Library pkcs11Library)
        {
            // Get list of slots with token present
            List<Net.Pkcs11Interop.HighLevelAPI.ISlot> slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots == null || slots.Count == 0)
            {
                throw new Exception("No SmartCard (Slots) Found. (Selecting/Passing incorrect PKCS11lib may also be one of the reason.)");
            }

            if (slots.Count > 1)
            {
                throw new Exception("More than one SmartCard/USB Token is pluged in. Plugin just one SmartCard and try again.");
            }

            return slots[0];
        }

        /// <summary>
        /// GetFullPath resolves "." and ".." segments before the prefix test. For example,
        /// C:\Windows\System32\..\x.dll becomes C:\Windows\x.dll, which does not start with
        /// C:\Windows\System32\ and returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string baseFolder)
        {
            string fullBase = System.IO.Path.GetFullPath(baseFolder);
            // Appending the separator makes the prefix end at a folder boundary, so a sibling such
            // as C:\Windows\System32x would not match.
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar))
            {
                fullBase += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            // Case-insensitive to match Windows path semantics.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }



        /// <summary>
        /// Creates new PKCS#10 and signs it with given RSA private key
        /// </summary>
        /// <param name="session">PKCS#11 session</param>
        /// <param name="publicKeyHandle">Handle for RSA public key</param>
        /// <param name="privateKeyHandle">Handle for RSA private key</param>
        /// <returns>DER encoded PKCS#10 signing request</returns>
        private static byte[] GeneratePkcs10(ISession session, IObjectHandle publicKeyHandle, IObjectHandle privateKeyHandle, String subjectDistinguishedName, String UsrExtensions, string hashAlgorithm)
        {
            // Get public key parameters
            List<CKA> publicKeyAttributeTypes = new List<CKA>();
            // The order of these three types fixes the indexes used below: 0 is the key type, 1
            // the modulus, 2 the public exponent.
            publicKeyAttributeTypes.Add(CKA.CKA_KEY_TYPE);
            publicKeyAttributeTypes.Add(CKA.CKA_MODULUS);
            publicKeyAttributeTypes.Add(CKA.CKA_PUBLIC_EXPONENT);

            // Values come back in the requested order, one per requested type.
            List<IObjectAttribute> publicKeyAttributeValues = session.GetAttributeValue(publicKeyHandle, publicKeyAttributeTypes);

            // Verify RSA public key parameters
            if (publicKeyAttributeValues[0].GetValueAsUlong() != (ulong)CKK.CKK_RSA)
                throw new NotSupportedException("Currently only RSA keys are supported");

            // BigInteger(1, bytes) reads the big-endian bytes as unsigned, and false marks these
            // as public parameters. They are embedded in the request's SubjectPublicKeyInfo.
            RsaKeyParameters bouncyCastlePublicKey = new RsaKeyParameters(
                false,
                new BigInteger(1, publicKeyAttributeValues[1].GetValueAsByteArray()),
                new BigInteger(1, publicKeyAttributeValues[2].GetValueAsByteArray()));

            // Specify signing algorithm

            // Select mechanism and signature algorithm according to hash algorithm
            IMechanism signingMechanism = null;
            string Oid_SignatureAlgorithm = null;
            // Only the exact, case-sensitive strings SHA1, SHA256, SHA384 and SHA512 select a
            // mechanism and OID. The hash-with-RSA mechanism hashes and pads on the token, so raw
            // request info is signed, and the OID names the same hash for the verifier.
            if (hashAlgorithm == "SHA1")
            {
                signingMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA1_RSA_PKCS);
                Oid_SignatureAlgorithm = PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id;
            }
            else if (hashAlgorithm == "SHA256")
            {
                signingMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                Oid_SignatureAlgorithm = PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id;
            }
            else if (hashAlgorithm == "SHA384")
            {
                signingMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA384_RSA_PKCS);
                Oid_SignatureAlgorithm = PkcsObjectIdentifiers.Sha384WithRsaEncryption.Id;
            }
            else if (hashAlgorithm == "SHA512")
            {
                signingMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA512_RSA_PKCS);
                Oid_SignatureAlgorithm = PkcsObjectIdentifiers.Sha512WithRsaEncryption.Id;
            }

            // Create PKCS#10 CSR
            DerSet extns = null;

            // A null or empty extension string leaves the request without attributes. Otherwise
            // CertUtils builds the DER set from the caller's text.
            if (!string.IsNullOrEmpty(UsrExtensions))
            {
                extns = CertUtils.GetCSRExtensionDerSet(UsrExtensions);
            }

            // The delay-signed generator builds the CertificationRequestInfo from the subject DN,
            // the token's public key and the extensions without a software private key.
            // GetDataToSign yields the bytes the token signs, and SignRequest inserts that
            // signature as a bit string.
            var pkcs10Generator = new Pkcs10CertificationRequestDelaySigned(Oid_SignatureAlgorithm,
                 new X509Name(subjectDistinguishedName), bouncyCastlePublicKey, extns);

            // Sign data with private key on card
            byte[] signature = session.Sign(signingMechanism, privateKeyHandle, pkcs10Generator.GetDataToSign());

            // Add signature to PKCS#10 request
            pkcs10Generator.SignRequest(new DerBitString(signature));


            // Returns the complete DER encoded request, which the caller Base64 encodes.
            return pkcs10Generator.GetDerEncoded();
        }

        /// <summary>
        /// Generates RSA key pair on token
        /// </summary>
        /// <param name="session">Session</param>
        /// <param name="publicKeyHandle">Public key handle</param>
        /// <param name="privateKeyHandle">Private key handle</param>
        private static void GenerateKeyPair(ISession session, string ckaLabel, String CN, ulong keyBits, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle)
        {
            // Prepare attribute template of new public key
            // Unspecified attributes will be set to default value, hovewer PKCS#11 spefication
            // doesn't say what the default value should be, so it is standards to specify all required attributes
            List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>();
            // One random GUID string becomes the CKA_ID of both keys, pairing them.
            // ImportCertificate later copies the private key's ID onto the certificate, and
            // DelCertWithId searches by the UTF-8 bytes of such an ID string.
            var guid = Guid.NewGuid().ToString();
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, guid));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel));
            // CKA_TOKEN true makes the key persist on the card after the session closes.
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
            // Despite the parameter name, the caller passes the full subject DN text, which is
            // stored as a string attribute.
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, CN));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true));
            // The modulus size comes straight from the caller's keyBits. The token rejects sizes
            // it does not support, and that error reaches the caller's Pkcs11Exception handler.
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, keyBits));
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 })); // Equals decimal 65537
            publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, true));

            // Prepare attribute template of new private key
            List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>();

            // Same ID and label as the public key, so the two objects can be found as a pair.
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, guid));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            // Private and sensitive: the key is visible only after login and its secret value
            // cannot be read out in clear.
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, CN));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true));
            // Signing is enabled for the CSR signature, and decryption for later use. Unwrapping
            // is explicitly off.
            privateKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, false));

            // Specify key generation mechanism
            IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);

            // Generate key pair
            // Note that we could create public and private key separately with C_CreateObject method
            session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out publicKeyHandle, out privateKeyHandle);
        }

              //--------------------------------------------------------------------------------------------------------

        public static TxnResp ImportCertificate(String PKCS11Lib, String CertIssuer, String strImportCertPL)
        {
            // Starts as a success. The separate user-certificate and trust-chain outcomes gathered
            // in impCertResp become the JSON TxnOutcome at the end.
            TxnResp txnResp = new TxnResp { IsSuccess = true, TxnOutcome = null };
            ImportCertResp impCertResp = new ImportCertResp();

            try
            {
                // Rejects the literal "undefined" and anything under 30 characters. A null payload
                // throws on Length and ends in the general catch.
                if (strImportCertPL == "undefined" || strImportCertPL.Length < 30)
                {
                    txnResp.IsSuccess = false;
                    txnResp.TxnOutcome = "Check Certificate Payload (" + strImportCertPL + " - Seems Invalid).";
                    return (txnResp);
                }

                // The payload is Base64 of UTF-8 JSON describing an ImportCertReq. Malformed
                // Base64 or JSON throws and is reported by the general catch.
                strImportCertPL = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(strImportCertPL));

                ImportCertReq certReq = System.Text.Json.JsonSerializer.Deserialize<ImportCertReq>(strImportCertPL);
                X509Certificate2 cert = null;

                // A missing user certificate is not fatal: it is recorded as not imported and the
                // trust chain is still processed.
                if (string.IsNullOrEmpty(certReq?.UserCertB64))
                {
                    impCertResp.IsSuccessUserCertImport = false;
                    impCertResp.UserCertImportOutcome = "User Certificate not present in Import Certificate Payload.";
                }
                else
                {
                    cert = new X509Certificate2(Convert.FromBase64String(certReq.UserCertB64));

                // A plain, case-sensitive substring test against the certificate's issuer DN text.
                // A mismatch stops the whole import before the token is touched.
                if (!cert.Issuer.Contains(CertIssuer))
                    {
                        txnResp.TxnOutcome = "Certificate Import failed. Certificate Issuer is different than Certifying Authority enabled in BridaZo Browser Extension for Certificate Enrollment/Download. Contact your Certifying Authority.";
                        txnResp.IsSuccess = false;
                        return (txnResp);
                    }
                }

                // The driver checks come after payload validation, so payload errors are reported
                // first.
                String tmpPKCS11Lib = @"C:\Windows\System32\" + PKCS11Lib;

                if (!IsPathInsideFolder(tmpPKCS11Lib, @"C:\Windows\System32\"))
                {
                    return (new TxnResp { IsSuccess = false, TxnOutcome = "Required Smartcard driver name " + PKCS11Lib + " is not valid." });
                }

                if (!System.IO.File.Exists(tmpPKCS11Lib))
                {
                    return (new TxnResp { IsSuccess = false, TxnOutcome = "Required Smartcard driver " + tmpPKCS11Lib + " not found. Install token drivers and try again." });
                }

                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, tmpPKCS11Lib, AppType.MultiThreaded))
                {
                    ISlot pkcs11Slot = GetUsableSlot(pkcs11Library);

                    using (ISession pkcs11Session = pkcs11Slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadWrite))
                    {

                        try
                        {
                            // Some tokens don't throw an exception if already logged in by another process
                            pkcs11Session.Logout();
                        }
                        catch { }
                        // Login with the global PIN; ask the user for the PIN only if it is incorrect or of a wrong length,
                        // and report any other error
                        try
                        {
                            // First attempt uses the static PIN without prompting.
                            pkcs11Session.Login(CKU.CKU_USER, TokenUserPINGlobal);
                        } 
                        catch (Net.Pkcs11Interop.Common.Pkcs11Exception pkEx)
                        {
                            // Only these two PIN errors fall back to the dialog. Any other login
                            // error is rethrown to the outer handler.
                            if (pkEx.RV == CKR.CKR_PIN_INCORRECT || pkEx.RV == CKR.CKR_PIN_LEN_RANGE)
                            {
                                TxnResp tokenUserPIN = ShowPINDialog();

                                if (!tokenUserPIN.IsSuccess)
                                {
                                    return (tokenUserPIN);
                                }
                                // A wrong PIN here is not retried; it propagates to the outer
                                // Pkcs11Exception handler.
                                pkcs11Session.Login(CKU.CKU_USER, tokenUserPIN.TxnOutcome);
                            }
                            else
                                throw;
                        }

                        // Skipped when no user certificate was supplied.
                        if (cert != null) 
                        {
                            // Find the private key matching the certificate public key and use its
                            // cka_id and cka_label for the certificate object.
                            // This also protects against duplicate import.

                            // Get Public Key from certificate
                            RSAParameters? pubKey = cert.GetRSAPublicKey()?.ExportParameters(false);
                            // Private keys are matched by class and exact modulus bytes from the
                            // certificate. The modulus alone identifies an RSA key pair.
                            List<IObjectAttribute> pubKeySearchTemplate = new List<IObjectAttribute>()
                            {
                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, pubKey?.Modulus), // note that we are not taking publicExponent as search parameter
                            };

                            // Requires a login, since private key objects are hidden until the
                            // user is logged in.
                            List<IObjectHandle> privKeyList = pkcs11Session.FindAllObjects(pubKeySearchTemplate);

                            // Zero matches or several matches both abort the import.
                            if (privKeyList.Count != 1)
                            {
                                txnResp.IsSuccess = false;
                                txnResp.TxnOutcome = "Corresponding RSA private key not found. Certificate import failed.";
                                return (txnResp);
                            }

                            IObjectHandle privKeyHandle = privKeyList[0];
                            // Index 0 is the label, index 1 the ID, in the order requested here.
                            List<CKA> privKeyAttributeTypes = new List<CKA>();
                            privKeyAttributeTypes.Add(CKA.CKA_LABEL);
                            privKeyAttributeTypes.Add(CKA.CKA_ID);

                            List<IObjectAttribute> privKeyAttributeValues = pkcs11Session.GetAttributeValue(privKeyHandle, privKeyAttributeTypes);

                            // Import new certificate on card
                            if (!IfCertWckaIdAlreadyPresent(pkcs11Session, privKeyAttributeValues[1].GetValueAsByteArray()))
                            {
                                // The certificate takes the private key's ID and label, so
                                // software that pairs certificates with keys by CKA_ID finds them
                                // together. It is persistent, public and not modifiable.
                                List<IObjectAttribute> certificateAttributes = new List<IObjectAttribute>()
                                {
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, privKeyAttributeValues[1].GetValueAsByteArray()),
                                     pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, privKeyAttributeValues[0].GetValueAsString()),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, cert.SubjectName.RawData),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, cert.IssuerName.RawData),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, cert.RawData),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                                    pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, false),
                                };
                                // The serial attribute is skipped only for that one library name,
                                // compared upper-cased. It holds the UTF-8 bytes of the hex serial
                                // string, the same encoding IfCertWithSnAlreadyPresent searches
                                // for.
                                if (PKCS11Lib.ToUpper() != "ETPKCS11.DLL")
                                {
                                    certificateAttributes.Add(pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, System.Text.Encoding.UTF8.GetBytes(cert.SerialNumber)));
                                }
                                // Creates the certificate object on the card through the
                                // read-write session.
                                pkcs11Session.CreateObject(certificateAttributes);

                                impCertResp.IsSuccessUserCertImport = true;
                                impCertResp.UserCertImportOutcome = "Certificated Imported Successfully in Token.";
                            }
                            else
                            {
                                // Reached when any certificate object already carries the private
                                // key's ID. The message quotes the certificate's serial number.
                                impCertResp.IsSuccessUserCertImport = false;
                                impCertResp.UserCertImportOutcome = "Certificate with Serial Number " + cert.SerialNumber + " already present in token.";
                            }
                        }
    #region Import Trust Certificates Chain
                        // Trust-chain errors are caught here, recorded in TrustChainImportOutcome
                        // and do not set IsSuccess false. Certificates created before an error
                        // stay on the token.
                        try
                        {
                            // A null or empty chain list leaves the trust-chain fields at their
                            // defaults.
                            if (certReq?.TrustChainB64 != null && certReq.TrustChainB64.Count>0) 
                            {
                                foreach(String certB64 in certReq.TrustChainB64)
                                {
                                    // Any entry that fails to decode throws, which ends the loop
                                    // and is caught below.
                                    X509Certificate2 TrustChainCert = new X509Certificate2(Convert.FromBase64String(certB64));

                                    // Duplicates are detected by serial-number attribute only. For
                                    // example, with three chain certificates of which one is
                                    // already stored, two are created and the count below reads 2.
                                    if (!(IfCertWithSnAlreadyPresent(pkcs11Session, TrustChainCert.SerialNumber)))
                                    {

                                        // Each chain certificate gets a fresh GUID-string ID, so
                                        // it is never paired with a key. Its label is the simple
                                        // name.
                                        List<IObjectAttribute> TrustChainCertAttributes = new List<IObjectAttribute>()
                                        {
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, System.Guid.NewGuid().ToString()),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, TrustChainCert.GetNameInfo(X509NameType.SimpleName, false)),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, TrustChainCert.SubjectName.RawData),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, TrustChainCert.IssuerName.RawData),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, TrustChainCert.RawData),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                                            pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, false),
                                        };

                                        if (PKCS11Lib.ToUpper() != "ETPKCS11.DLL")
                                        {
                                            TrustChainCertAttributes.Add(pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, System.Text.Encoding.UTF8.GetBytes(TrustChainCert.SerialNumber)));
                                        }
                                        pkcs11Session.CreateObject(TrustChainCertAttributes);
                                        // Counts only certificates actually created in this call.
                                        impCertResp.TrustChainImportCount++;
                                    }
                                }
                                // Set only when the chain list was non-empty.
                                impCertResp.TrustChainImportOutcome = $"Trust certificate chain, {impCertResp.TrustChainImportCount} Certificates, added to Token.";
                            }
                        } 
                        catch (Exception ex)
                        {
                            impCertResp.TrustChainImportOutcome = "Error while trying to import trust certificate chain: " + ex.Message;
                        }
        #endregion
                        // Logout runs only when the session block completes. Early returns and
                        // exceptions leave through the using blocks instead.
                        pkcs11Session.Logout();
                    }
                }

                // The success path always reports IsSuccess true. Per-part failures appear only
                // inside the ImportCertResp JSON.
                txnResp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize<ImportCertResp>(impCertResp);
      
            }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception Ex)
            {
                // Replaces the response entirely, dropping any partial impCertResp outcomes.
                txnResp = new TxnResp { IsSuccess = false };
                if (Ex.RV == CKR.CKR_PIN_INCORRECT)
                {
                    txnResp.TxnOutcome = "Token / Smartcard PIN Incorrect";
                }
                else if (Ex.RV == CKR.CKR_DEVICE_MEMORY)
                {
                    txnResp.TxnOutcome = "Token / Smartcard Insufficient Memory.";
                }
                else
                {
                    txnResp.TxnOutcome = Ex.Message;
                }
                Tools.WriteLog("ImportCertificate Pkcs11Exception: " + Ex.ToString());
            }
            catch (Exception Ex)
            {
                // Keeps the existing response object and overwrites its status and text.
                txnResp.IsSuccess = false;
                txnResp.TxnOutcome = Ex.Message;
                Tools.WriteLog("ImportCertificate Exception: " + Ex.ToString());
            }

            return (txnResp);
        }

        /// <summary>
        /// True when at least one certificate object on the token has exactly these CKA_ID bytes.
        /// Searches see public objects, plus private ones when logged in.
        /// </summary>
        public static bool IfCertWckaIdAlreadyPresent(ISession session, byte[] cka_Id)
        {
            List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, cka_Id),
            };
            if (session.FindAllObjects(searchTemplate).Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when any certificate's CKA_SERIAL_NUMBER equals the UTF-8 bytes of the given serial
        /// string. Certificates stored without that attribute never match.
        /// </summary>
        public static bool IfCertWithSnAlreadyPresent(ISession session, string SN)
        {
            List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, System.Text.Encoding.UTF8.GetBytes(SN)),
            };
            if (session.FindAllObjects(searchTemplate).Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the single certificate object whose CKA_ID equals the UTF-8 bytes of cka_id.
        /// Unlike the other entry points, there is no file-existence check, so a missing library
        /// fails inside LoadPkcs11Library and the general catch reports it.
        /// </summary>
        public static TxnResp DelCertWithId(String PKCS11Lib, String cka_id)
        {
            TxnResp txnResp = new TxnResp { IsSuccess = true, TxnOutcome = null };

            try
            {
                String tmpPKCS11Lib = @"C:\Windows\System32\" + PKCS11Lib;

                if (!IsPathInsideFolder(tmpPKCS11Lib, @"C:\Windows\System32\"))
                {
                    return (new TxnResp { IsSuccess = false, TxnOutcome = "Required Smartcard driver name " + PKCS11Lib + " is not valid." });
                }

                    using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, tmpPKCS11Lib, AppType.MultiThreaded))
                {
                    ISlot pkcs11Slot = GetUsableSlot(pkcs11Library);

                    using (ISession pkcs11Session = pkcs11Slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadWrite))
                    {
                        // The PIN always comes from the dialog here. On success TxnOutcome holds
                        // the PIN text until it is overwritten by the result message below.
                        txnResp = ShowPINDialog();

                        if (!txnResp.IsSuccess)
                        {
                            return (txnResp);
                        }
                        pkcs11Session.Login(CKU.CKU_USER, txnResp.TxnOutcome);
                        
                    // The ID string is converted to UTF-8 bytes, matching the GUID-string IDs
                    // created by GenerateKeyPair.
                    List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                    {
                        pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        pkcs11Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, System.Text.Encoding.UTF8.GetBytes(cka_id)),
                    };
                        List<IObjectHandle> CertObjList = pkcs11Session.FindAllObjects(searchTemplate);

                        // Exactly one match is required. Zero or several matches abort without
                        // deleting anything.
                        if (CertObjList.Count != 1)
                        {
                            txnResp.IsSuccess = false;
                            txnResp.TxnOutcome = "Corresponding certificate not found or more than one certificate found. Certificate delete failed.";
                            return (txnResp);
                        }
                        // Only the certificate object is destroyed; keys with the same ID remain
                        // on the token.
                        pkcs11Session.DestroyObject(CertObjList[0]);
                        txnResp.TxnOutcome = "Certificated Deleted Successfully in Token.";
                        // Only successful deletions are logged from here. Failures are logged in
                        // the catch blocks.
                        Tools.WriteLog(txnResp.TxnOutcome);
                        pkcs11Session.Logout();
                }
                    }
                    }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception Ex)
                    {
                // Only an incorrect PIN gets a friendly text here. The memory case mapped
                // elsewhere passes through as the library message.
                txnResp = new TxnResp { IsSuccess = false };
                if (Ex.RV == CKR.CKR_PIN_INCORRECT)
                {
                    txnResp.TxnOutcome = "Token / Smartcard PIN Incorrect";
                }
                else
                {
                    txnResp.TxnOutcome = Ex.Message;
                }
                Tools.WriteLog("DelCertWithId Pkcs11Exception " + Ex.ToString());
                    }
            catch (Exception Ex)
                    {
                // Covers library load failures, slot-count errors and any other non-PKCS#11
                // exception.
                txnResp = new TxnResp { IsSuccess = false };
                txnResp.TxnOutcome = Ex.Message;
                Tools.WriteLog("DelCertWithId Exception: " + Ex.ToString());
            }

            return (txnResp);
        }
    }
}
