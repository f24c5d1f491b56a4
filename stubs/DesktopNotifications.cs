/*
 * Stand-in for the DesktopNotifications package, which no registry here serves: only the members
 * that CheckForUpdate calls. The FreeDesktop manager hands the notification on to notify-send
 * (Debian's libnotify-bin); the Windows and Apple managers are not reached on this machine.
 */
using System.Diagnostics;

namespace DesktopNotifications
{
    public class Notification
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? BodyImagePath { get; set; }
    }

    public interface INotificationManager : IDisposable
    {
        Task ShowNotification(Notification notification);
    }
}

namespace DesktopNotifications.FreeDesktop
{
    public class FreeDesktopNotificationManager : INotificationManager
    {
        public Task ShowNotification(Notification notification)
        {
            var startInfo = new ProcessStartInfo("notify-send") { UseShellExecute = false };
            startInfo.Arguments = $"-i \"{notification.BodyImagePath}\" \"{notification.Title}\" \"{notification.Body?.Replace("\"", "\\\"")}\"";
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }
}

namespace DesktopNotifications.Windows
{
    public class WindowsNotificationManager : INotificationManager
    {
        public Task ShowNotification(Notification notification) => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }
}

namespace DesktopNotifications.Apple
{
    public class AppleNotificationManager : INotificationManager
    {
        public Task ShowNotification(Notification notification) => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }
}
