/*
 * Runs the host against a local HTTPS server script on port 443 that serves a version number and
 * an update file and prints each request it receives. StartServer collects those printed lines
 * into requests and waits for the port to open. Setting polls the settings file so tests can wait
 * for the host's background work. The tests cover updating to a newer version, the 15-day rule for
 * the check at start, and a licence refused for a new site. Dispose stops the server and removes
 * the update file copied into the program folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace BridaZo.Browser.Extension.Tests
{
    /// <summary>
    /// Update check and licence fetch against stubs/update-server.sh, which each test starts on port 443
    /// </summary>
    public class UpdateAndLicenceServerTests : IDisposable
    {
        /// <summary>
        /// A random name lets Dispose find and delete the copy that the updater leaves in the
        /// program folder.
        /// </summary>
        readonly string updateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        readonly string programFolder = Path.GetDirectoryName(Host.Exe);
        readonly List<string> requests = new List<string>();
        Process server;

        void StartServer(string version)
        {
            File.WriteAllText(updateFile, "new host build");
            server = Process.Start(new ProcessStartInfo("bash", $"{Host.Repo}/stubs/update-server.sh {version} {updateFile}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Lines arrive on a reader thread while tests read the list, hence the lock.
            server.OutputDataReceived += (_, line) => { lock (requests) requests.Add(line.Data); };
            server.BeginOutputReadLine();
            // Waits at most 40 × 250 ms = 10 s for the port to accept a connection.
            for (int i = 0; i < 40 && !Listening(); i++)
                Thread.Sleep(250);
        }

        static bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", 443)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>A value of the settings file, "" while it is null or not yet written</summary>
        static string Setting(string name)
        {
            // Any failure, such as a missing property or a file caught mid-write, counts as "".
            try { return JsonDocument.Parse(File.ReadAllText(Host.SettingsFile)).RootElement.GetProperty(name).ToString(); }
            catch (Exception) { return ""; }
        }

        public void Dispose()
        {
            server?.Kill();
            File.Delete(Path.Combine(programFolder, Path.GetFileName(updateFile)));
        }

        [Fact]
        public void UpdateExtHostRunsTheUpdaterForANewerVersion()
        {
            StartServer("99.0.0.0");
            Host.AllowTestOrigin();
            var answers = Host.Run(new { action = "UpdateExtHost" }, (Func<JsonElement, object>)(_ =>
            {
                // Allows up to 120 × 250 ms = 30 s for the updater to record UpdateInstalledOn
                // before the second request is sent.
                for (int i = 0; i < 120 && Setting("UpdateInstalledOn") == ""; i++)
                    Thread.Sleep(250);
                return new { action = "GetHostDetails" };
            }));

            Assert.Equal("Update Initiated...", answers[0].GetProperty("result").GetString());
            Assert.NotEqual("", Setting("UpdateInstalledOn"));
            Assert.Equal("new host build", File.ReadAllText(Path.Combine(programFolder, Path.GetFileName(updateFile))));
            Assert.Contains("Update Installed", File.ReadAllText(Tools.LogFile));
        }

        [Fact]
        public void CheckAtStartRunsOnlyWhenTheLastIsOlderThan15DaysAndKeepsTheSameVersion()
        {
            StartServer(typeof(Program).Assembly.GetName().Version.ToString());
            // 14 days is inside the 15-day limit, so nothing reaches the server during the two
            // seconds waited.
            Host.WriteSettings(new { UpdateCheckedOn = DateTime.Now.AddDays(-14) });
            Host.Run(new { action = "GetHostDetails" });
            Thread.Sleep(2000);
            Assert.Empty(requests);

            var lastCheck = DateTime.Now.AddDays(-16);
            Host.WriteSettings(new { UpdateCheckedOn = lastCheck });
            Host.Run(new { action = "GetHostDetails" }, (Func<JsonElement, object>)(_ =>
            {
                // Waits up to 10 s for the check to move UpdateCheckedOn to within the last day.
                for (int i = 0; i < 40 && DateTime.Parse(Setting("UpdateCheckedOn")) < DateTime.Now.AddDays(-1); i++)
                    Thread.Sleep(250);
                return new { action = "GetHostDetails" };
            }));
            Assert.StartsWith("products.example /api/productversion?", Assert.Single(requests));
            Assert.True(DateTime.Parse(Setting("UpdateCheckedOn")) > lastCheck);
            // The server offers the program's own version, so nothing is installed.
            Assert.Equal("", Setting("UpdateInstalledOn"));
        }

        [Fact]
        public void LicenceServerRefusesANewSite()
        {
            StartServer("1.0.0.0");
            Host.AllowTestOrigin();
            Assert.Contains("\"LicStatus\":\"Fetch Lic Failed\"", Host.Ask(new { action = "GetOrAllowLicensedSites", origin = "https://shop.example" }));
            // The site goes out as a bare host name, and the failed fetch leaves no trace of it in
            // the settings.
            Assert.StartsWith("licenses.example /api/LicenseV3/GetLicenseForWebsite?Website=shop.example", Assert.Single(requests));
            Assert.DoesNotContain("shop.example", File.ReadAllText(Host.SettingsFile));
        }
    }
}
