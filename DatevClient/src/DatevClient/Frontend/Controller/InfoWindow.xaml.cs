/*
 * Shows the application version in the title of a fixed-size decorated window with maximize and
 * minimize hidden, and opens hyperlinks from its content outside the app. Callers show it through
 * IInfoWindow.Show, as the logo button of every decorated window does.
 */
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api;
using log4net;
using Ninject;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DatevClient.Frontend.Controller
{
    /// <summary>
    /// Interaktionslogik für InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow : Window, IInfoWindow
    {
        private readonly DecoratedWindowController decoratedWindowController;

        [Inject]
        public IApplicationService applicationService { private get; set; }

        public InfoWindow()
        {
            InitializeComponent();
            decoratedWindowController = new DecoratedWindowController(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            decoratedWindowController.Init();

            var windowTitle = (Label)Template.FindName("WindowTitle", this);
            windowTitle.Content = "DATEV Client " + applicationService.GetVersionString();

            var maximizeButton = (Button)Template.FindName("MaximizeButton", this);
            maximizeButton.Visibility = Visibility.Hidden;

            var minimizeButton = (Button)Template.FindName("MinimizeButton", this);
            minimizeButton.Visibility = Visibility.Hidden;

            ResizeMode = ResizeMode.NoResize;
            Activate();
        }

        /// <summary>
        /// Starts the link's absolute URI with Process.Start so the system's default handler opens
        /// it, and marks the event handled so the window does not navigate itself.
        /// </summary>
        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Explicit interface member, so IInfoWindow callers reach Window.Show.
        /// </summary>
        void IInfoWindow.Show()
        {
            base.Show();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
