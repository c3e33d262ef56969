/*
 * Reacts to connection changes reported by the connector thread by refreshing the status shown in
 * the settings window and the tray and, when the ShowTrayNotifications user setting is on, showing
 * a tray balloon. Connect and disconnect run the same steps and differ only in the localized title
 * and text of the balloon.
 */
using DatevClient.Frontend.Api;
using DatevClient.Frontend.Resources.i18n;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Properties;
using Hardcodet.Wpf.TaskbarNotification;
using Ninject;

namespace DatevClient.Frontend.EventHandler
{
    /// <summary>
    /// Class for handling connection events from connector thread.
    /// </summary>
    class ConnectionStatusEventHandler : IConnectionStatusEventHandler
    {
        /// <summary>
        /// <see cref="ITrayController"/>
        /// </summary>
        [Inject]
        public ITrayController trayController { private get; set; }

        /// <summary>
        /// <see cref="ISettingsWindow"/>
        /// </summary>
        [Inject]
        public ISettingsWindow settingsWindow { private get; set; }

        /// <summary>
        /// <see cref="IConnectionStatusEventHandler.HandleConnect()"/>
        /// </summary>
        public void HandleConnect()
        {
            // Both views are refreshed before any balloon is shown, so the displayed status is
            // already updated when the notification appears.
            this.settingsWindow.ApplyStatus();
            this.trayController.ApplyStatus();
            // With notifications switched off, only the status refresh happens; the balloon
            // carries no icon either way.
            if (Settings.Default.ShowTrayNotifications)
            {
                
                this.trayController.Notify(messages.ConnectionEstablished, messages.ConnectionEstablishedText, BalloonIcon.None);
            }
        }

        /// <summary>
        /// <see cref="IConnectionStatusEventHandler.HandleDisconnect()"/>
        /// </summary>
        public void HandleDisconnect()
        {
            this.settingsWindow.ApplyStatus();
            this.trayController.ApplyStatus();
            if (Settings.Default.ShowTrayNotifications)
            {
                
                this.trayController.Notify(messages.ConnectionLost, messages.ConnectionLostText, BalloonIcon.None);
            }
        }
    }
}
