/*
 * Gives a window built on the decorated template its title-bar behaviour: a border colour that
 * follows focus, maximize, minimize and close buttons, drag and double-click on the title grid,
 * and a logo button that opens the info window. Init looks the parts up by name in
 * window.Template, so it must run after the template is applied; the owning windows call it from
 * OnApplyTemplate. The close button hides the window instead of closing it.
 */
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api;
using Ninject;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DatevClient.Frontend.Controller
{
    internal class DecoratedWindowController
    {
        private const string ACTIVATED_WINDOW_COLOR = "#656c6a";
        private const string DEACTIVATED_WINDOW_COLOR = "#9da09f";
        private const string MAXIMIZE_ICON = "\uF2D2";
        private const string RESTORE_ICON = "\uF2D0";

        private readonly Window window;
        private Border windowBorder;
        private Button maximizeButton;
        private Button logoButton;
        /// <summary>
        /// Keeps Close from subscribing OnClosing more than once.
        /// </summary>
        private bool closingEventAssigned = false;

        public DecoratedWindowController(Window window)
        {
            this.window = window;
        }

        /// <summary>
        /// Every named part must exist in the template, because FindName returns null for a missing
        /// name and the event subscription on it would then throw.
        /// </summary>
        public void Init()
        {
            window.Activated += WindowActivated;
            window.Deactivated += WindowDeactivated;
            window.StateChanged += WindowStateChanged;

            windowBorder = (Border)window.Template.FindName("DecoratedWindowBorder", window);

            maximizeButton = (Button)window.Template.FindName("MaximizeButton", window);
            maximizeButton.Click += Maximize;

            var minimizeButton = (Button)window.Template.FindName("MinimizeButton", window);
            minimizeButton.Click += Minimize;

            var closeButton = (Button)window.Template.FindName("CloseButton", window);
            closeButton.Click += Close;

            var windowGrid = (Grid)window.Template.FindName("WindowGrid", window);
            windowGrid.MouseDown += DragOrMaximizeWindow;

            logoButton = (Button)window.Template.FindName("LogoButton", window);
            logoButton.Click += ShowInfoWindow;
        }

        /// <summary>
        /// logoButton is assigned in Init, so this must run after Init.
        /// </summary>
        public void EnableLogoButton()
        {
            logoButton.IsEnabled = true;
        }

        /// <summary>
        /// Resolves an IInfoWindow from the Ninject kernel on each click and shows it.
        /// </summary>
        public void ShowInfoWindow(object sender, EventArgs e)
        {
            Ninjector.GetKernel().Get<IInfoWindow>().Show();
        }

        public void WindowActivated(object sender, EventArgs e)
        {
            windowBorder.Background = (Brush)new BrushConverter().ConvertFrom(ACTIVATED_WINDOW_COLOR);
        }

        public void WindowDeactivated(object sender, EventArgs e)
        {
            windowBorder.Background = (Brush)new BrushConverter().ConvertFrom(DEACTIVATED_WINDOW_COLOR);
        }

        /// <summary>
        /// Only the maximize button's glyph follows the window state.
        /// </summary>
        public void WindowStateChanged(object sender, EventArgs e)
        {
            if (WindowState.Maximized.Equals(window.WindowState))
            {
                maximizeButton.Content = MAXIMIZE_ICON;
            }
            else
            {
                maximizeButton.Content = RESTORE_ICON;
            }
        }

        /// <summary>
        /// A double-click toggles maximize only while the maximize button is visible. Otherwise,
        /// including a double-click when the button is hidden, a left-button press drags the
        /// window; DragMove is called only for the left button.
        /// </summary>
        public void DragOrMaximizeWindow(object sender, MouseButtonEventArgs e)
        {
            if (Visibility.Visible.Equals(maximizeButton.Visibility) && e.ClickCount > 1)
            {
                Maximize(sender, e);
            }
            else if (e.ChangedButton == MouseButton.Left)
            {
                window.DragMove();
            }
        }

        /// <summary>
        /// Toggles between minimized and normal.
        /// </summary>
        public void Minimize(object sender, RoutedEventArgs e)
        {
            if (WindowState.Minimized.Equals(window.WindowState))
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Toggles between maximized and normal; the title-grid double-click also uses it.
        /// </summary>
        public void Maximize(object sender, RoutedEventArgs e)
        {
            if (WindowState.Maximized.Equals(window.WindowState))
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// On first use it hooks OnClosing, so from then on this and every other Close call on the
        /// window is cancelled and the window is only hidden.
        /// </summary>
        public void Close(object sender, RoutedEventArgs e)
        {
            if (!closingEventAssigned)
            {
                window.Closing += OnClosing;
                closingEventAssigned = true;
            }
            window.Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            window.Visibility = Visibility.Hidden;
        }
    }
}
