/*
 * Clears the PIN that a CryptoAPI provider has cached for the private key of a certificate in the
 * current user's store. FlushCSPPIN finds the certificate by thumbprint through ShowOrSelectCert,
 * which also checks its chain. It then opens the key's container through advapi32, sets both PIN
 * parameters to a null pointer and releases the handle. Failures come back in the returned TxnResp
 * instead of being thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Windows CSP (CryptoAPI) helpers for keys held by a CSP
    /// </summary>
    public class CSPUtils
    {
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, IntPtr pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        const uint PP_KEYEXCHANGE_PIN = 32;
        const uint PP_SIGNATURE_PIN = 33;
        const uint CRYPT_SILENT = 0x40;

        /// <summary>
        /// Clears the cached PIN of the CSP that holds the private key of the certificate with the given thumbprint
        /// </summary>
        public static TxnResp FlushCSPPIN(string CertThumbPrint)
        {
            // This starts as a failure, and only the path that gets past both CryptSetProvParam
            // calls sets IsSuccess.
            TxnResp resp = new TxnResp { IsSuccess = false };
            try
            {
                SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint);
                if (!selCertResp.IsSuccess)
                {
                    resp.TxnOutcome = selCertResp.TxnOutcome;
                    return resp;
                }

                // A null private key, or a key not held by a CSP, fails this pattern and ends
                // here.
                if (!(selCertResp.SelCertficate.PrivateKey is ICspAsymmetricAlgorithm cspKey))
                {
                    resp.TxnOutcome = "Selected Certificate don't have private key or is not accessible.";
                    return resp;
                }
                CspKeyContainerInfo keyInfo = cspKey.CspKeyContainerInfo;
                // CRYPT_SILENT stops the provider from showing any UI; if the provider would need
                // UI, the call fails instead.
                if (!CryptAcquireContext(out IntPtr hProv, keyInfo.KeyContainerName, keyInfo.ProviderName, (uint)keyInfo.ProviderType, CRYPT_SILENT))
                {
                    resp.TxnOutcome = "CryptAcquireContext Error: " + Marshal.GetLastWin32Error();
                    return resp;
                }
                try
                {
                    // The second call runs only if the first one succeeds, so the error code
                    // reported comes from whichever call failed.
                    if (!CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, IntPtr.Zero, 0) || !CryptSetProvParam(hProv, PP_SIGNATURE_PIN, IntPtr.Zero, 0))
                    {
                        // The error is read here, before CryptReleaseContext in the finally block
                        // can overwrite the last error.
                        resp.TxnOutcome = "CryptSetProvParam Error: " + Marshal.GetLastWin32Error();
                        return resp;
                    }
                }
                finally
                {
                    CryptReleaseContext(hProv, 0);
                }
                resp.IsSuccess = true;
                resp.TxnOutcome = "Cached PIN of the certificate's key flushed.";
            }
            catch (Exception ex)
            {
                // Exceptions from any step are logged in full, while only their message goes back
                // to the caller.
                resp.TxnOutcome = ex.Message;
                Tools.WriteLog($"FlushCSPPIN Exception: {ex}");
            }
            return resp;
        }
    }
}
