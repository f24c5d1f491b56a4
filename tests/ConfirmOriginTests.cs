/*
 * Checks the dialog the host shows for a site not yet in the allowed list; xdotool answers it from
 * a background task. Deny ends the job with an error, and allow-once runs the job without storing
 * the site. Always-allow also writes the site into the settings file, so later requests from it
 * open no dialog.
 */
namespace BridaZo.Browser.Extension.Tests
{
    public class ConfirmOriginTests
    {
        static readonly object ListCertificates = new { action = "GetCertificates", origin = "https://new.example", showExpired = true, nonce = "1" };

        [Fact]
        public void SiteNotYetAllowedIsAskedAndDenyStopsTheJob()
        {
            Host.AllowTestOrigin();
            // Escape dismisses the dialog as a denial.
            var dialog = Host.InDialog("BridaZo", "key Escape");
            Assert.Equal("SDHost Error: Request from site https://new.example denied by the user.", Host.Ask(ListCertificates, 0));
            // Waiting on the xdotool task makes sure its keystrokes were sent before the next host
            // run starts.
            Assert.True(dialog.Wait(10000));

            // An allowed site opens no dialog: nothing would answer it
            Assert.Contains("Test User", Host.Ask(new { action = "GetCertificates", origin = "https://portal.example" }));
            Assert.DoesNotContain("new.example", File.ReadAllText(Host.SettingsFile));
        }

        [Fact]
        public void AllowOnceRunsTheJobAndAlwaysAllowAlsoStoresTheSite()
        {
            Host.WriteSettings(new { UpdateCheckedOn = DateTime.Now });
            Host.InDialog("BridaZo", "key alt+o");
            Assert.Contains("Test User", Host.Ask(ListCertificates));
            Assert.DoesNotContain("new.example", File.ReadAllText(Host.SettingsFile));

            Host.InDialog("BridaZo", "key alt+a");
            // Only one dialog answer is queued, so the second request gets through only because
            // the first one stored the site.
            var answers = Host.Run(ListCertificates, ListCertificates);
            Assert.All(answers, answer => Assert.Contains("Test User", answer.GetProperty("result").GetString()));
            Assert.Contains("\"Origin\": \"https://new.example\"", File.ReadAllText(Host.SettingsFile));
        }
    }
}
