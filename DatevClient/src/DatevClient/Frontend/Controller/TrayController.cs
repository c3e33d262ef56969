/*
 * A system tray icon with a context menu to open the call notes window, connect or disconnect the
 * Starface service, show settings and quit. ApplyStatus switches the icon and the enabled connect
 * and disconnect items by connection state. SetCallData stores the latest call data under lockObj,
 * so the menu item or a balloon click can later pass that same set to
 * callEventHandler.OpenCallWindow. After Dispose, Notify, SetCallData and ApplyStatus return
 * without doing anything.
 */
using Datev.Cti.Buddylib;
using DatevClient.DatevSddModel;
using DatevClient.Frontend.Api;
using DatevClient.Frontend.Resources.i18n;
using i18n = DatevClient.Frontend.Resources.i18n;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Api.Model;
using Hardcodet.Wpf.TaskbarNotification;
using Ninject;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DatevClient.Frontend.Controller
{
    internal partial class TrayController : ITrayController, IDisposable
    {
        /// <summary>
        /// Disabled until SetCallData reports a call state other than CONNECTED or HANGUP.
        /// </summary>
        private MenuItem openCallWindowItem;
        private MenuItem connectItem;
        private MenuItem disconnectItem;
        private readonly TaskbarIcon taskbarIcon;
        /// <summary>
        /// Volatile so that a Dispose on one thread is seen by Notify, SetCallData and ApplyStatus
        /// on other threads.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Guards the three call-data fields so they are replaced and read as one consistent set.
        /// </summary>
        private readonly object lockObj = new object();

        private IDatevCtiData datevCtiData;
        private CallEvent callEvent;
        private DatevContact contact;

        [Inject] public App app { private get; set; }
        [Inject] public ISettingsWindow settingsWindow { private get; set; }
        [Inject] public IStarfaceService starfaceService { private get; set; }
        [Inject] public IWarningHandler warningHandler { private get; set; }
        [Inject] public ICallEventHandler callEventHandler { private get; set; }

        /// <summary>
        /// Starts hidden with the disconnected icon and the call window item disabled. Show makes
        /// the icon visible, and ApplyStatus sets the icon and menu to the current connection
        /// state.
        /// </summary>
        public TrayController()
        {
            taskbarIcon = new TaskbarIcon
            {
                Visibility = Visibility.Hidden,
                ToolTipText = "DATEV CYTEREN CTI"
            };

            // The stream is only needed while the Icon is built, so the using block disposes it
            // straight after.
            using (Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Image/datev_client_disconnected.ico")).Stream)
            {
                taskbarIcon.Icon = new Icon(iconStream);
            }

            var showSettings = new MenuItem();
            showSettings.Header = i18n.messages.ShowSettings;
            showSettings.Click += ShowSettings;
            var quit = new MenuItem();
            quit.Header = i18n.messages.Quit;
            quit.Click += Close;

            connectItem = new MenuItem();
            connectItem.Header = i18n.messages.ConnectStarface;
            connectItem.Click += ConnectStarface;

            disconnectItem = new MenuItem();
            disconnectItem.Header = i18n.messages.DisconnectStarface;
            disconnectItem.Click += DisconnectStarface;

            openCallWindowItem = new MenuItem();
            openCallWindowItem.Header = i18n.messages.OpenCallNotesWindow;
            openCallWindowItem.Click += OpenCallWindowEventHandler;
            openCallWindowItem.IsEnabled = false;

            var contextmenu = new ContextMenu();
            contextmenu.Items.Add(openCallWindowItem);
            contextmenu.Items.Add(new Separator());
            contextmenu.Items.Add(connectItem);
            contextmenu.Items.Add(disconnectItem);
            contextmenu.Items.Add(new Separator());
            contextmenu.Items.Add(showSettings);
            contextmenu.Items.Add(quit);
            taskbarIcon.ContextMenu = contextmenu;

            // A balloon click opens the call window the same way the menu item does.
            taskbarIcon.TrayBalloonTipClicked += OpenCallWindowEventHandler;
        }

        private void ShowSettings(object sender, RoutedEventArgs e)
        {
            settingsWindow.ShowSettings();
        }

        /// <summary>
        /// Shutdown ends the whole WPF application, not just the tray icon.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Connect runs on a background task so the UI thread does not wait, and a
        /// StarfaceConnectionException becomes a warning. Disconnect, by contrast, runs
        /// synchronously in its click handler.
        /// </summary>
        private void ConnectStarface(object sender, RoutedEventArgs e)
        {
            new Task(() =>
            {
                try
                {
                    starfaceService.Connect();
                }
                catch (StarfaceConnectionException)
                {
                    warningHandler.ShowWarning(Warning.STARFACE_UNREACHABLE);
                }
            }).Start();
        }


        private void DisconnectStarface(object sender, RoutedEventArgs e)
        {
            starfaceService.Disconnect();
        }

        public void Show()
        {
            app.InvokeIfNeeded(() => {
                taskbarIcon.Visibility = Visibility.Visible;
            });
        }

        public void Hide()
        {
            app.InvokeIfNeeded(() => {
                taskbarIcon.Visibility = Visibility.Hidden;
            });
        }

        public void Dispose()
        {
            taskbarIcon.Dispose();
            disposed = true;
        }

        public void Notify(string title, string message, BalloonIcon icon)
        {
            if (disposed)
            {
                return;
            }

            app.InvokeIfNeeded(() => {
                taskbarIcon.ShowBalloonTip(title, message, icon);
            });
        }

        /// <summary>
        /// callEvent must not be null, since its State decides the menu item. Example: a call in
        /// state CONNECTED or HANGUP disables the open-call-notes item, and any other state enables
        /// it.
        /// </summary>
        public void SetCallData(IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact contact)
        {
            if (disposed)
            {
                return;
            }

            lock (lockObj)
            {
                this.datevCtiData = datevCtiData;
                this.callEvent = callEvent;
                this.contact = contact;
            }
            app.InvokeIfNeeded(() => {
                openCallWindowItem.IsEnabled = !CallState.CONNECTED.Equals(callEvent.State) && !CallState.HANGUP.Equals(callEvent.State);
            });
        }

        public void ApplyStatus()
        {
            if (disposed)
            {
                return;
            }

            // connectItem and disconnectItem are always set opposite to each other, so exactly one
            // of them is clickable.
            app.InvokeIfNeeded(() =>
            {
                Uri iconPath;
                if (starfaceService.Connected())
                {
                    connectItem.IsEnabled = false;
                    disconnectItem.IsEnabled = true;
                    iconPath = new Uri("pack://application:,,,/Resources/Image/datev_client.ico");
                }
                else
                {
                    connectItem.IsEnabled = true;
                    disconnectItem.IsEnabled = false;
                    iconPath = new Uri("pack://application:,,,/Resources/Image/datev_client_disconnected.ico");
                }
                // The stream is disposed right after the Icon is built from it, the replaced Icon
                // once the new one is shown.
                Icon replacedIcon = taskbarIcon.Icon;
                using (Stream iconStream = Application.GetResourceStream(iconPath).Stream)
                {
                    taskbarIcon.Icon = new Icon(iconStream);
                }
                replacedIcon?.Dispose();
            });
        }

        /// <summary>
        /// Returns when no call data is stored. Otherwise the stored data, event and contact are
        /// passed together while holding lockObj, so a concurrent SetCallData cannot mix data from
        /// two calls.
        /// </summary>
        private void OpenCallWindowEventHandler(object sender, RoutedEventArgs e)
        {
            if (datevCtiData == null)
            {
                return;
            }

            lock (lockObj)
            {
                callEventHandler.OpenCallWindow(datevCtiData, callEvent, contact);
            }
        }
    }
}
