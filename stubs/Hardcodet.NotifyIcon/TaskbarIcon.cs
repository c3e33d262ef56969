// Shim for Hardcodet.NotifyIcon.Wpf, which is not served: the tray icon members the client calls,
// handed on to H.NotifyIcon.Wpf's TaskbarIcon.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None = NotificationIcon.None
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            ShowNotification(title, message, (NotificationIcon)icon);
        }
    }
}
