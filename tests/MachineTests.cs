/*
 * Checks two jobs tied to the machine: the site key derived from its BIOS serial, and the
 * bootstrap that registers the host with the browsers. The bootstrap is called in-process on Tools
 * rather than through a host run. Its registry entries are read back through Microsoft.Win32 under
 * the current user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BridaZo.Browser.Extension.Tests
{
    public class MachineTests
    {
        [Fact]
        public void SiteKeyIsTheHashOfTheBiosSerialOnEveryRun()
        {
            // Reads the same source as the host's Win32_BIOS query, trimmed: the DMI product
            // serial, or the machine id where there is none.
            string serial = File.ReadAllText(File.Exists("/sys/class/dmi/id/product_serial") ? "/sys/class/dmi/id/product_serial" : "/etc/machine-id").Trim();
            // The key is base64 of the SHA-256 of the serial's UTF-8 bytes: 32 bytes, so 44
            // characters.
            string expected = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(serial)));
            var answers = Host.Run(new { action = "GetSiteKey" }, new { action = "GetSiteKey" });
            Assert.All(answers, answer => Assert.Equal(expected, answer.GetProperty("result").GetString()));
        }

        [Fact]
        public void BootstrapRegistersTheHostWithTheBrowsersAndWritesTheirManifests()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The bootstrap writes its manifests into the current directory, so a new temporary
            // folder keeps them apart from earlier runs.
            Environment.CurrentDirectory = folder;
            Assert.True(Tools.BootStrapSDExtensionWindows().IsSuccess);

            // The manifest path is joined with a backslash, whatever the platform's own separator
            // is.
            Assert.Equal(folder + @"\chrome_manifest.json", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\Chrome\NativeMessagingHosts\bridazo.chrome.host").GetValue(null));
            Assert.Equal("https://clients2.google.com/service/update2/crx", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\Chrome\Extensions\glghokcicpikglmflbbelbgeafpijkkf").GetValue("update_url"));
            Assert.Equal(folder + @"\firefox_manifest.json", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Mozilla\NativeMessagingHosts\sd_firefox_extension").GetValue(null));
            Assert.Equal(folder + @"\edge_manifest.json", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\bridazo.edge.host").GetValue(null));

            foreach (var (file, host) in new[] { ("chrome_manifest.json", "bridazo.chrome.host"), ("firefox_manifest.json", "sd_firefox_extension"), ("edge_manifest.json", "bridazo.edge.host") })
            {
                var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file))).RootElement;
                Assert.Equal(host, manifest.GetProperty("name").GetString());
                // Each manifest names its host as registered and exchanges messages over standard
                // input and output.
                Assert.Equal("stdio", manifest.GetProperty("type").GetString());
            }
            Assert.Contains("sd_firefox_extension@bridazo", File.ReadAllText(Path.Combine(folder, "firefox_manifest.json")));
        }
    }
}
