/*
 * Lists PC/SC smart card readers through WinScard.dll and returns their names as a JSON string
 * array inside a TxnResp. When asked, it keeps only readers where a shared connection to an
 * inserted card succeeds. The context handle is released in the finally block on every exit path.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BridaZo.Browser.Extension
{
    public static class WinSCard
    {

        [DllImport("WinScard.dll")]
        private static extern int SCardEstablishContext(
            uint dwScope, IntPtr notUsed1, IntPtr notUsed2, out IntPtr phContext);

        [DllImport("WinScard.dll")]
        private static extern int SCardReleaseContext(IntPtr phContext);

        [DllImport("WinScard.dll", CharSet = CharSet.Auto)]
        private static extern Int32 SCardConnectW(
            IntPtr hContext,
            String szReader,
            UInt32 dwShareMode,
            UInt32 dwPreferredProtocols,
            out IntPtr hCard,
            out UInt32 pdwActiveProtocol);

        [DllImport("WinScard.dll")]
        private static extern Int32 SCardDisconnect(
            IntPtr hCard,
            int Disposition);

        [DllImport("WinScard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        private static extern int SCardListReadersA(
            IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        /// <summary>
        /// PC/SC API values; combining T0 and T1 lets the driver pick either protocol.
        /// </summary>
        const uint SCARD_S_SUCCESS = 0;
        const uint SCARD_SCOPE_USER = 0x0000;
        const uint SCARD_PROTOCOL_T0 = 0x0001;
        const uint SCARD_PROTOCOL_T1 = 0x0002;
        const uint SCARD_SHARE_SHARED = 0x00000002;
        const int SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// IsSuccess stays false on any failure, and TxnOutcome then holds the PC/SC error code or
        /// the exception message.
        /// </summary>
        public static TxnResp GetPCSCReaders(bool OnlyConnected)
        {
            TxnResp resp = new TxnResp
            {
                IsSuccess = false
            };

            IntPtr hCtx = IntPtr.Zero;

            try
            {
                int retVal = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hCtx);
                if (retVal != SCARD_S_SUCCESS)
                {
                    resp.TxnOutcome = "WinSCard GetPCSCReader: EstablishContext Error: " + retVal.ToString();
                    return resp;
                }

                byte[] bytes = null;
                uint len = 0;

                // The first call passes a null buffer only to learn the required length; the
                // second call fills a buffer of that size with a multi-string ending in two NULs.
                retVal = SCardListReadersA(IntPtr.Zero, null, null, ref len);
                if (retVal != SCARD_S_SUCCESS)
                {
                    resp.TxnOutcome = "WinSCard GetPCSCReader: ListReaders Error: " + retVal.ToString();
                    return resp;
                }

                bytes = new byte[len];
                retVal = SCardListReadersA(IntPtr.Zero, null, bytes, ref len);

                if (retVal != SCARD_S_SUCCESS)
                {
                    resp.TxnOutcome = "WinSCard GetPCSCReader: ListReaders Error: " +retVal.ToString() ;
                    return resp;
                }
                
                List<string> PCSCReadersList = new List<string>();
                string rdrtxt = Encoding.UTF8.GetString(bytes);
                // Trailing NULs are trimmed before splitting so no empty name appears; "A\0B\0\0"
                // yields ["A","B"].
                string[] rdrsmsz = rdrtxt.TrimEnd('\0').Split('\0');

                foreach(string r in rdrsmsz)
                {
                    IntPtr hCard;
                    uint ActiveProtocol;

                    // this is to connect and check if the reader is really connected to a token and not just a reader!
                    if (OnlyConnected)
                    {
                        // A reader with no card fails to connect and is left out. SCARD_LEAVE_CARD
                        // disconnects without resetting the card.
                        retVal = SCardConnectW(hCtx, r, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out hCard, out ActiveProtocol);
                        if (retVal == SCARD_S_SUCCESS)
                        {
                            PCSCReadersList.Add(r);
                        }
                        retVal = SCardDisconnect(hCard, SCARD_LEAVE_CARD);
                    }
                    else  //this is to just show the readers without checking if tokens are actually connected.
                    {
                        PCSCReadersList.Add(r);
                    }    
                    
                } 

                resp.IsSuccess = true;
                resp.TxnOutcome = System.Text.Json.JsonSerializer.Serialize(PCSCReadersList);
                return resp;
            }
            catch (Exception ex)
            {
                resp.TxnOutcome = ex.Message;
                Tools.WriteLog($"GetPCSCReaders Exception: {ex.ToString()}");
                return resp;
            }
            finally
            {
                // Runs after every return and after the catch.
                SCardReleaseContext(hCtx);
            }
        }
    }
}
