using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;

namespace BridaZo.Browser.Extension
{
    public class PKCS11SCUnlock
    {
        #region Define PKCS11 factories
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        /// <summary>
        /// Holds User PIN (supplied by the Browser) to unlock the currently/already logged-in smartcards.
        /// Some SmartCards (without keys) do not require log-in and the reader may not ask for PIN.
        /// In such cases, UI to enter PIN or interact with SmartCard be omitted.
        /// </summary>
        public static string TokenUserPINGlobal = "";
        #endregion Define PKCS11 factories

        #region Get SelCert and SCSN Combined
        /// <summary>
        /// This method allows the user to choose to select cert from SmartCard 
        /// and simultaneously fetch the SCSN also. This way the Browser gets both 
        /// with one interaction.
        /// </summary>
        /// <param name="PKCS11Lib">Driver name of SmartCard Bridge/Middleware</param>
        /// <returns>RSP with Encoded Cert and SCSN.</returns>
        public static TxnResp GetSelCertAndSCSNUsingPKCS11(string PKCS11Lib)
        {
            TxnResp VMResp = new TxnResp { IsSuccess = true };

            TxnRespWithObj<List<X509Certificate2>> tScs = EnumerateSCCertificates(PKCS11Lib);
            if (!tScs.IsSuccess)
            {
                VMResp.IsSuccess = false;
                VMResp.TxnOutcome = tScs.TxnOutcome;
                return VMResp;
            }
            // Instead of direct read from SC, Read SCSN from the 'Cert Selection Window'
            using frmCertificatesFromSC frm = new frmCertificatesFromSC();
            frm.AddCertificatesToListView(tScs.RespObj);
            if (frm.ShowDialog(ShowOrSelectCert.GetBrowserNativeWindow()) == DialogResult.Cancel)
            {
                VMResp.IsSuccess = false;
                VMResp.TxnOutcome = "Certificate Selection cancelled by the user.";
                return VMResp;
            }

            SelCertAndSCSNPkcs11Resp scsnDataPkcsResp = new SelCertAndSCSNPkcs11Resp();
            scsnDataPkcsResp.CertB64 = frm.lvSCCerts.SelectedItems[0].SubItems[2].Text; //Cert
            scsnDataPkcsResp.SCSN = tScs.TxnOutcome;
            VMResp.TxnOutcome = JsonConvert.SerializeObject(scsnDataPkcsResp);
            return VMResp;
        }

        #endregion Get SelCert and SCSN Combined

        #region Get All Certificates from SC
        /// <summary>
        /// Extracts / enumerates / displays all certificates from the SmartCard,
        /// that have Key Usage = DigitalSignature or Key Usage = NonRepudiation.
        /// Also extracts the SCSN. Returns a collection of X509Certificates 
        /// extracted from SmartCard via PKCS#11.
        /// </summary>
        /// <param name="PKCS11Lib">Driver name of SmartCard Bridge/Middleware</param>
        /// <returns>List of extracted certs with SCSN as TxnOutcome.</returns>
        public static TxnRespWithObj<List<X509Certificate2>> EnumerateSCCertificates(string PKCS11Lib)
        {
            TxnRespWithObj<List<X509Certificate2>> VMResp;
            List<X509Certificate2> VMCertList = new List<X509Certificate2>();

            try
            {
                string DrvLib = "C:\\Windows\\System32\\" + PKCS11Lib;
                if (!IsPathInsideFolder("C:\\Windows\\System32\\", PKCS11Lib) || !System.IO.File.Exists(DrvLib))
                {
                    VMResp = new TxnRespWithObj<List<X509Certificate2>>()
                    {
                        IsSuccess = false,
                        TxnOutcome = "Required Smartcard driver " + DrvLib + " not found. Install token drivers and try again."
                    };
                    return VMResp;
                }

                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, DrvLib, AppType.MultiThreaded))
                {
                    //// -- Dynamically read usable Slot Index ( basically SmartCard ) -- ////
                    ISlot MySlot = GetUsableSlot(pkcs11Library);

                    /// -- Reading Serial No 
                    ITokenInfo tokenInfo = MySlot.GetTokenInfo();

                    // R/O session is enough for reading/seeing all certs available in SC/Token.
                    using (ISession session = MySlot.OpenSession(SessionType.ReadOnly))
                    {
                        //// Dynamically Read Certificates (Available on the SmartCard)
                        List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>();
                        objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                        objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));

                        // Find all certificate objects
                        List<IObjectHandle> objects = session.FindAllObjects(objectAttributes);
                        if (objects.Count < 1)
                        {
                            VMResp = new TxnRespWithObj<List<X509Certificate2>>() { IsSuccess = false, TxnOutcome = "No Certificate Found on Selected SmartCard." };
                            return VMResp;
                        }

                        List<CKA> attributes = new List<CKA>();
                        attributes.Add(CKA.CKA_VALUE);
                        foreach (var obj in objects)
                        {
                            //// Get Certificate Contents
                            X509Certificate2 CertFromSC = new X509Certificate2(session.GetAttributeValue(obj, attributes)[0].GetValueAsByteArray());
                            List<X509KeyUsageExtension> exts = CertFromSC.Extensions.OfType<X509KeyUsageExtension>().ToList();
                            if (exts.Count > 0)
                            {
                                if (((exts[0].KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0) || ((exts[0].KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0))
                                {
                                    VMCertList.Add(CertFromSC);
                                }
                            }
                        }
                        Tools.WriteLog("Certificates form SC listed successfully.");
                        VMResp = new TxnRespWithObj<List<X509Certificate2>>() { IsSuccess = true };
                        VMResp.RespObj = VMCertList;
                        VMResp.TxnOutcome = tokenInfo.SerialNumber;
                        return VMResp;
                    }
                }
            }
            catch (Exception ex)
            {
                VMResp = new TxnRespWithObj<List<X509Certificate2>>();
                VMResp.IsSuccess = false;
                VMResp.TxnOutcome = ex.Message;
                Tools.WriteLog("Exception Msg: " + ex.Message);
                Tools.WriteLog("Exception Stack: " + Tools.GetStackTrace(ex));
            }
            return VMResp;
        }
        #endregion Get All Certificates from SC

        #region Unlock PIN
        /// <summary>
        /// Unlocks Smart Card/USB Token by allowing the user
        /// to change PIN for the currently logged in SmartCard
        /// </summary>
        /// <param name="PKCS11Lib">Driver name of SmartCard Bridge/Middleware</param>
        /// <param name="SoPIN">SmartCard/Token SO-PIN</param>
        /// <returns>Structured Response</returns>
        public static TxnResp UnlockSC(string PKCS11Lib, string SoPIN)
        {
            TxnResp VMResp = new TxnResp { IsSuccess = false };
            try
            {
                string PKCS11Library = Tools.Pkcs11LibraryRoot + PKCS11Lib;
                if (!IsPathInsideFolder(Tools.Pkcs11LibraryRoot, PKCS11Lib) || !System.IO.File.Exists(PKCS11Library))
                {
                    VMResp.TxnOutcome = "Required Smartcard driver " + PKCS11Library + " not found. Install token drivers and try again.";
                    return VMResp;
                }

                //// Define PKCS11 Middleware
                using (IPkcs11Library pkcs11Library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, PKCS11Library, AppType.MultiThreaded))
                {
                    //// Dynamically read usable Slot Index ( basically SmartCard )
                    ISlot MySlot = GetUsableSlot(pkcs11Library);

                    //// Create a session, to be able to Perform Specific Pkcs11 Operations
                    using (ISession session = MySlot.OpenSession(SessionType.ReadWrite))
                    {
                        //// SO login with the supplied SO PIN; a failure is reported below.
                        session.Login(CKU.CKU_SO, SoPIN);

                        // Initialize SC/Token with new Token User PIN
                        VMResp = ShowPINInitDialog();
                        if (!VMResp.IsSuccess) return VMResp;
                        session.InitPin(VMResp.TxnOutcome);
                        VMResp.IsSuccess = true;
                        VMResp.TxnOutcome = "User SmartCard PIN Reset Successful.";
                        Tools.WriteLog(VMResp.TxnOutcome);
                        return VMResp;
                    }
                }
            }
            catch (Pkcs11Exception pkcs11Ex)
            {
                if (pkcs11Ex.RV == CKR.CKR_PIN_INCORRECT)
                {
                    VMResp.TxnOutcome = "Token / Smartcard Unlock Code Incorrect. Contact Token Vendor.";
                }
                else
                {
                    VMResp.TxnOutcome = pkcs11Ex.Message;
                }
                Tools.WriteLog("Exception Msg: " + pkcs11Ex.Message);
                Tools.WriteLog("Exception Stack: " + Tools.GetStackTrace(pkcs11Ex));
            }
            catch (Exception ex)
            {
                VMResp.TxnOutcome = ex.Message;
                Tools.WriteLog("Exception Msg: " + ex.Message);
                Tools.WriteLog("Exception Stack: " + Tools.GetStackTrace(ex));
            }

            return VMResp;
        }

        private static TxnResp ShowPINInitDialog()
        {
            TxnResp pinInitResp = new TxnResp { IsSuccess = true };

            // Show Dialog for all 
            using frmChangePIN frmCPIN = new frmChangePIN();
            // As this is is for blank CC and the User has not know about the PIN,
            // OldPIN Text Box is not Useful here...
            frmCPIN.lblOldPIN.Visible = false;
            frmCPIN.txtOldPIN.Visible = false;
            DialogResult dr = frmCPIN.ShowDialog(ShowOrSelectCert.GetBrowserNativeWindow());
            if (dr == DialogResult.Cancel)
            {
                pinInitResp.IsSuccess = false;
                pinInitResp.TxnOutcome = "User cancelled PIN Reset Operation.";
            }
            else if (dr == DialogResult.OK)
            {
                pinInitResp.TxnOutcome = frmCPIN.txtNewPIN.Text;
            }

            return pinInitResp;
        }

        #endregion Unlock PIN

        #region Get Slot with SC/Token
        /// <summary>
        /// Dynamically determine Slot with SmartCard plugged in.
        /// </summary>
        /// <param name="pkcs11Library"></param>
        /// <returns>The active/usable slot</returns>
        public static ISlot GetUsableSlot(IPkcs11Library pkcs11Library)
        {
            List<ISlot> Slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
            if (Slots == null || Slots.Count == 0)
            {
                throw new Exception("No SmartCard (Slots) Found. (Selecting/Passing incorrect PKCS11lib may also be one of the reason.)");
            }
            if (Slots.Count > 1)
            {
                throw new Exception("More than one SmartCard/USB Token is pluged in. Plugin just one SmartCard and try again.");
            }

            return Slots[0];
        }

        #endregion Get Slot with SC/Token

        /// <summary>
        /// Checks that the library name, appended to the given folder, resolves to a file within that folder.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string fileName)
        {
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(baseFolder + "x"));
            folder = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(baseFolder + fileName);
            return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

    }
}
