/*
 * Checks the GetPCSCReaders request against the smart-card service: with onlyConnected false both
 * readers are listed, with true only the one holding a card. Once pcscd is stopped, the request
 * reports the context error and the host still answers the next request.
 */
using System.Diagnostics;

namespace BridaZo.Browser.Extension.Tests
{
    public class PcscReaderTests
    {
        [Fact]
        public void ListsAllReadersOrThoseWithACardAndReportsAStoppedService()
        {
            Host.AllowTestOrigin();
            Assert.Equal("[\"Virtual PCD 00 00\",\"Virtual PCD 00 01\"]", Host.Ask(new { action = "GetPCSCReaders", origin = "https://portal.example", onlyConnected = false }));
            Assert.Equal("[\"Virtual PCD 00 00\"]", Host.Ask(new { action = "GetPCSCReaders", origin = "https://portal.example", onlyConnected = true }));

            // Stopping pcscd and waiting a second makes the host fail at EstablishContext.
            Process.Start("pkill", "-x pcscd").WaitForExit();
            Thread.Sleep(1000);
            try
            {
                var answers = Host.Run(new { action = "GetPCSCReaders", origin = "https://portal.example" }, new { action = "GetHostDetails" });
                Assert.Equal("SDHost Error: WinSCard GetPCSCReader: EstablishContext Error: " + unchecked((int)0x8010001D), answers[0].GetProperty("result").GetString());
                Assert.Equal(1, answers[1].GetProperty("status_cd").GetInt32());
            }
            finally
            {
                // Restores the readers even when an assert fails, so later tests still find them.
                Process.Start("bash", Path.Combine(Host.Repo, "stubs/pcsc-readers.sh")).WaitForExit();
            }
        }
    }
}
