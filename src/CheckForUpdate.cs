/*
 * Asks a product-version web service whether a newer build of this host exists and, if so, runs a
 * local updater program and reports the result as a desktop notification. DoCheckForUpdate
 * throttles checks using the last check time held in the shared Program.LoadedUserSettings, and it
 * starts the async work without waiting for it. ProcessCheckForUpdate fetches and compares
 * versions and stamps the check time. On a newer version it shows a notice, pauses, then calls
 * DownloadAndInstallUpdate, which talks to the updater over a named pipe and saves the install
 * time on success.
 */
using DesktopNotifications;
using DesktopNotifications.Apple;
using DesktopNotifications.FreeDesktop;
using DesktopNotifications.Windows;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Json;

namespace BridaZo.Browser.Extension
{
    public class CheckForUpdate
    {
        static string VersionApiUrl = "https://products.example/api/productversion?productname=BridaZo.Browser.Extension.Win.NET&type=autoupdate";
        /// <summary>
        /// Minimum number of days between automatic checks; it is public and static, so a change
        /// applies to every later call.
        /// </summary>
        public static int CheckForUpdateDays = 15;

        /// <summary>
        /// Returns at once with IsSuccess true on both paths; the outcome of the check itself
        /// reaches only the log and notifications.
        /// </summary>
        public static TxnResp DoCheckForUpdate(bool forceUpdateNow = false)
        {
            if (!forceUpdateNow)
            {
                if (Program.LoadedUserSettings?.UpdateCheckedOn.HasValue == true)
                {
                    // With a last check on the 1st and 15 days, the next cycle opens on the 16th;
                    // until that moment passes, the check is skipped. Missing settings or no
                    // recorded check fall through to a new check.
                    DateTime updateCycleCompletedOnDate = Program.LoadedUserSettings.UpdateCheckedOn.Value.AddDays(CheckForUpdateDays);
                    if (updateCycleCompletedOnDate.CompareTo(DateTime.Now) >= 0)
                    {
                        return new TxnResp { IsSuccess = true, TxnOutcome = $"Already Updated on {Program.LoadedUserSettings.UpdateCheckedOn}... Next Update on {updateCycleCompletedOnDate}" };
                    }
                }
            }
            // The task is discarded, not awaited, so the caller gets its reply before the network
            // call ends; ProcessCheckForUpdate catches errors around the request itself.
            _ = ProcessCheckForUpdate();
            return new TxnResp { IsSuccess = true, TxnOutcome = $"Update Initiated..." };
        }

        static async Task ProcessCheckForUpdate()
        {
            var httpClient = new HttpClient();
            // Caps the version request at two minutes; a timeout surfaces as an exception in the
            // catch below.
            httpClient.Timeout = TimeSpan.FromMinutes(2);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, VersionApiUrl);
                string? respJson = "";
                try
                {
                    var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    if (response.IsSuccessStatusCode)
                    {
                        respJson = await response.Content.ReadAsStringAsync();
                        var verApiResp = JsonSerializer.Deserialize<ProductVersionApiResp>(respJson);
                        // A Status_cd of "1" marks a usable reply; its Data field is itself a JSON
                        // string, which is parsed a second time into ProductVersionDetails.
                        if (verApiResp != null && verApiResp?.Status_cd == "1")
                        {
                            var prodVerData = verApiResp.Data;
                            var prodVerDetails = JsonSerializer.Deserialize<ProductVersionDetails>(prodVerData);
                            if (prodVerDetails != null)
                            {
                                var thisVer = new Version(Assembly.GetExecutingAssembly().GetName().Version?.ToString());
                                var avVer = new Version(prodVerDetails.Version);
                                // The check time is saved before comparing, so any parsed reply,
                                // with or without a newer version, restarts the waiting period.
                                Program.LoadedUserSettings.UpdateCheckedOn = DateTime.Now;
                                Program.WriteUserSettings();
                                if (thisVer.CompareTo(avVer) < 0)
                                {
                                    await ShowToastNotification("BridaZo Browser Extension Windows .NET Host Update available." + Environment.NewLine + "Select 'Yes' on UAC prompt to Download and Install Update.");

                                    // Keeps the notice on screen for five seconds before the
                                    // updater and its elevation prompt start.
                                    await Task.Delay(5000);
                                    await DownloadAndInstallUpdate(prodVerDetails.ProductLink);
                                }
                            }
                        }
                    }
                    else
                    {
                        Tools.WriteLog($"ProcessCheckForUpdateResp: {response.StatusCode} : {response.ReasonPhrase} : {respJson}");
                    }
                }
                catch (Exception ex)
                {
                    // A body read before the failure, such as one that did not parse, is logged
                    // ahead of the exception message.
                    if (!string.IsNullOrEmpty(respJson))
                        Tools.WriteLog("API Response: " + respJson);

                    Tools.WriteLog(ex.Message);
                    await ShowToastNotification($"Check Update Failed for BridaZo Browser Extension Windows Host. " + Environment.NewLine + " " + ex.Message);
                }
            }
            finally
            {
                // A client is created for each check and released here whether or not the request
                // succeeded.
                httpClient?.Dispose();
            }            
        }

        /// <summary>
        /// Picks the notification backend for the running OS; on any other OS the exception is
        /// absorbed by ShowToastNotification's catch.
        /// </summary>
        static INotificationManager CreateNotificationManager()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return new FreeDesktopNotificationManager();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new WindowsNotificationManager();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return new AppleNotificationManager();
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Any failure, including an unsupported OS, is ignored, so a notification never stops the
        /// update flow.
        /// </summary>
        static async Task ShowToastNotification(string NotificationBodyText)
        {
            try
            {
                // Notification manager must be disposed of free to avoid potential issues of unmanaged resources leaks
                using var notificationManager = CreateNotificationManager();

                var notification = new Notification
                {
                    Title = "BridaZo Auto Update",
                    Body = NotificationBodyText,
                    BodyImagePath = $"{AppDomain.CurrentDomain.BaseDirectory}SDLogoBlack.png"
                };

                await notificationManager.ShowNotification(notification);
            }
            catch(Exception)
            { }
        }

        /// <summary>
        /// Runs the updater with the download URL as its argument, reads the updater's reply from a
        /// named pipe, and always ends by showing the result as a notification.
        /// </summary>
        static async Task DownloadAndInstallUpdate(string? UpdateDownloadUrl)
        {
            string updateInstallMessage;
            try
            {
                var updtProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = $"{AppDomain.CurrentDomain.BaseDirectory}PELVINORAutoUpdate.NET.exe",
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        Arguments = UpdateDownloadUrl,
                        ErrorDialogParentHandle = ShowOrSelectCert.FindBrowserWindow(),
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    }
                };
                // With shell execution, Windows can raise the UAC prompt that the earlier notice
                // announces.
                updtProcess.Start();

                // The pipe name has to match the one the updater connects to; it allows a single
                // instance and is asynchronous so the connection can be awaited.
                using (var pipeServer = new NamedPipeServerStream("BridaZo.Ext.Win.NET.Update", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    // The updater answers on the pipe; once it has exited, no answer comes
                    var connecting = pipeServer.WaitForConnectionAsync();
                    // Races the connection against the updater's exit; if the exit wins, the
                    // connection still gets five more seconds before the attempt counts as failed.
                    if (await Task.WhenAny(connecting, Task.Run(() => updtProcess.WaitForExit())) != connecting && !connecting.Wait(5000))
                        throw new Exception("The updater exited without answering.");
                    using (var reader = new StreamReader(pipeServer))
                    {
                        // Reads until the updater closes its end, so the whole reply arrives as
                        // one string.
                        var respString = reader.ReadToEnd();
                        // Only a reply that begins with "Success" counts; any other text is shown
                        // to the user as the failure reason.
                        if (respString.StartsWith("Success"))
                        {
                            updateInstallMessage = $"BridaZo Browser Extension Windows .NET Host Update Installed. " + Environment.NewLine + "New version will take effect after restarting Web Browser.";
                            Tools.WriteLog(updateInstallMessage);
                            // Records the install time in the shared settings and writes it out.
                            Program.LoadedUserSettings.UpdateInstalledOn = DateTime.Now;
                            Program.WriteUserSettings();
                        }
                        else
                            updateInstallMessage = "Failed to Update BridaZo Browser Extension Windows.NET Host. " + Environment.NewLine + respString;
                        Tools.WriteLog(updateInstallMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in starting the process, in the pipe, in the wait or in reading all end
                // here and become the failure message.
                updateInstallMessage = $"Failed to Update BridaZo Browser Extension Windows.NET Host. " + Environment.NewLine + ex.Message;
                Tools.WriteLog(updateInstallMessage);
            }

            // Runs on both the success and failure paths, so every install attempt ends with a
            // notification.
            await ShowToastNotification(updateInstallMessage);
        }
    }
}
