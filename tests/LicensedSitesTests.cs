/*
 * Covers the licensed-site list kept in the settings file. A request from a new origin tries to
 * license that site, and requests without an origin list the stored sites or delete one. The
 * settings file is read back to see what the host kept.
 */
using System.Text.Json;

namespace BridaZo.Browser.Extension.Tests
{
    public class LicensedSitesTests
    {
        [Fact]
        public void NewSiteThatTheLicenceServerRefusesIsReportedAndNotStored()
        {
            Host.AllowTestOrigin();
            // No dialog answer is set up, so if this job asked about the new origin nothing would
            // answer it and the test would fail.
            var sites = JsonDocument.Parse(Host.Ask(new { action = "GetOrAllowLicensedSites", origin = "https://shop.example", nonce = "1" })).RootElement;

            var site = Assert.Single(sites.EnumerateArray());
            // The site is reported by its host name alone, without the scheme.
            Assert.Equal("shop.example", site.GetProperty("Website").GetString());
            Assert.Equal("Fetch Lic Failed", site.GetProperty("LicStatus").GetString());
            Assert.DoesNotContain("shop.example", File.ReadAllText(Host.SettingsFile));
        }

        [Fact]
        public void StoredSitesAreListedAndOneIsDeleted()
        {
            Host.WriteSettings(new
            {
                UpdateCheckedOn = DateTime.Now,
                LicensedSites = new[] { new { Website = "keep.example" }, new { Website = "drop.example" } }
            });

            var listed = Host.Ask(new { action = "GetOrAllowLicensedSites", nonce = "1" });
            // The compact JSON shows that a stored site with no licence is reported as "Not
            // Licensed".
            Assert.Contains("\"Website\":\"keep.example\",\"LicStatus\":\"Not Licensed\"", listed);
            Assert.Contains("drop.example", listed);

            Assert.Equal("Site: drop.example removed from WebsiteLicense list from user's device.",
                Host.Ask(new { action = "DeleteLicensedSite", forLicSite = "drop.example", nonce = "2" }));
            string settings = File.ReadAllText(Host.SettingsFile);
            Assert.Contains("keep.example", settings);
            Assert.DoesNotContain("drop.example", settings);
        }
    }
}
