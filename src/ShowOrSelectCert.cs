/*
 * Finds a certificate in the current user's personal store and checks it by building a chain.
 * SelCertByThumbPrintOrShowUI matches on thumbprint. GetPANCertificate hashes the PAN with SHA-256
 * and compares the hex digest with the SERIALNUMBER part of each subject, and falls back to the
 * thumbprint search when no PAN is given. Both report GetCertificateStatus failures as their
 * outcome. FindBrowserWindow returns a browser's top-level window handle.
 */
namespace BridaZo.Browser.Extension
{
    using System.Security.Cryptography.X509Certificates;

    public class ShowOrSelectCert
    {

        //Get Browser Window ID
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern System.IntPtr FindWindow(string lpClassName, string? lpWindowName);

        public static SelCertResp SelCertByThumbPrintOrShowUI(string CertThumbPrint, X509RevocationMode X509RevokeMode = X509RevocationMode.NoCheck, bool ShowExpired = false, X509KeyUsageFlags X509KeyUsage = X509KeyUsageFlags.DigitalSignature)
        {
            SelCertResp resp = new SelCertResp
            {
                IsSuccess = false
            };
            // A null or empty thumbprint skips the search and returns IsSuccess false with no
            // outcome text.
            if (!string.IsNullOrEmpty(CertThumbPrint))
            {
                X509Store store = new X509Store(StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // When ShowExpired is false, validOnly is true and only certificates the platform
                // judges valid are returned; of several matches, only the first is used.
                X509Certificate2Collection? collection = store.Certificates.Find(X509FindType.FindByThumbprint, CertThumbPrint, !ShowExpired);
                if ((collection is not null) && (collection.Count > 0))
                {
                    resp.IsSuccess = true;
                    resp.SelCertficate = collection[0];

                    var certStatusResp = GetCertificateStatus(resp.SelCertficate, X509RevokeMode);
                    if (certStatusResp.IsSuccess == false)
                    {
                        resp.TxnOutcome = certStatusResp.TxnOutcome;
                        resp.IsSuccess = false;
                    }
                }
                else
                {
                    resp.TxnOutcome = $"Certificate not found by given thumbprint.";
                }
                store.Close();
            }

            return resp;
        }

        internal protected static SelCertResp GetPANCertificate(string PAN, string CertThumbPrint, X509RevocationMode X509RevokeMode)
        {
            SelCertResp resp = new SelCertResp
            {
                IsSuccess = true
            };

            if (string.IsNullOrEmpty(PAN))
            {
                // An empty PAN takes the thumbprint path with its default ShowExpired value.
                resp = SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode);
                return resp;
            }

            using X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            // validOnly is true here, so only valid certificates with the digital signature key
            // usage are candidates.
            X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);
            foreach (X509Certificate2 cert in collection)
            {
                if (cert.HasPrivateKey)
                {
                    string SerialNumber = "";
                    using (System.Security.Cryptography.SHA256? sha256Hash = System.Security.Cryptography.SHA256.Create())
                    {
                        // The PAN is upper-cased and trimmed first, so " abc1 " and "ABC1" give
                        // the same 32-byte digest, written as 64 lowercase hex characters.
                        byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(PAN.ToUpper().Trim());
                        byte[] hash = sha256Hash.ComputeHash(sourceBytes);

                        System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            sBuilder.Append(hash[i].ToString("x2"));
                        }

                        SerialNumber = sBuilder.ToString();
                    }

                    //Get Certificate SerialNumber
                    string certSerialNumber = cert.Subject.ToString();
                    string certSN = "";
                    // For the subject "CN=X, SERIALNUMBER="ab12"", the comma split yields the part
                    // " SERIALNUMBER="ab12"", which matches after trimming. The text after the
                    // first '=' is then trimmed and its quotes are removed, giving ab12.
                    foreach (string i in certSerialNumber.Split(','))
                    {
                        if (i.Trim().StartsWith(@"SERIALNUMBER="))
                        {
                            certSN = i.Split('=')[1].Trim().Replace(@"""", "");
                            break;
                        }
                    }

                    // The comparison ignores case, and the loop does not stop at a match, so the
                    // last matching certificate in the collection is kept.
                    if (certSN.Equals(SerialNumber, StringComparison.CurrentCultureIgnoreCase))
                    {
                        resp.SelCertficate = cert;
                    }
                }
            }

            if (resp.SelCertficate is null)
            {
                resp.TxnOutcome = "Certificate for given PAN: " + PAN + " Not found.";
                resp.IsSuccess = false;
                return resp;
            }
            
            var CertStatusResp = GetCertificateStatus(resp.SelCertficate!, X509RevokeMode);
            if (CertStatusResp.IsSuccess == false)
            {
                resp.TxnOutcome = CertStatusResp.TxnOutcome;
                resp.IsSuccess = false;
            };

            return resp;
        }

        public static TxnResp GetCertificateStatus(X509Certificate2 cert, X509RevocationMode X509RevokeMode)
        {
            TxnResp resp = new TxnResp();

            using X509Chain ReCheckChain = new X509Chain();
            // Revocation checking follows the caller's mode, and IgnoreWrongUsage lets the chain
            // build even when a certificate's key usage does not fit.
            ReCheckChain.ChainPolicy.RevocationMode = X509RevokeMode;
            ReCheckChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
            if (ReCheckChain.Build(cert))
            {
                resp.IsSuccess = true;
            }
            else
            {
                resp.IsSuccess = false;
                // Only the first chain status is reported; a failed build with no status entries
                // leaves TxnOutcome null.
                if (ReCheckChain.ChainStatus.Length > 0)
                {
                    resp.TxnOutcome = $"Certificate Status: {ReCheckChain.ChainStatus[0].Status} :: Status Information : {ReCheckChain.ChainStatus[0].StatusInformation}";
                }
            }
            return resp;
        }

        public static System.IntPtr FindBrowserWindow()
        {
            try
            {
                // FindWindow with a null title returns the first top-level window of that class,
                // or zero when there is none; any other browser value is logged and gives zero.
                if (Program.UsersBrowser == "chrome")
                {
                    return FindWindow("Chrome_WidgetWin_1", null);
                }
                else if (Program.UsersBrowser == "firefox")
                {
                    return FindWindow("MozillaWindowClass", null);
                }
                else
                {
                    Tools.WriteLog("Browser: " + Program.UsersBrowser + " ");
                    return System.IntPtr.Zero;
                }
            }
            catch
            {
                return System.IntPtr.Zero;
            }
        }
    }
}
