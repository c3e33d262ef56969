/*
 * Lets the user pick which of several contacts a call's number belongs to. Show adds contact names
 * to the list box in list order, so the selected index maps straight back into contacts. Select
 * marks the call as having its call window opened and its selection done, then passes the chosen
 * contact to the CTI service and closes. lockObj guards callId and contacts across Show, Select
 * and UpdateCallId, and closing reports the call id to the selection handler.
 */
using DatevClient.DatevSddModel;
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DatevClient.Frontend.Controller
{
    /// <summary>
    /// Interaktionslogik für SelectionWindow.xaml
    /// </summary>
    public partial class SelectionWindow : Window, ISelectionWindow
    {
        private Guid callId;
        private List<DatevContact> contacts;
        private readonly DecoratedWindowController decoratedWindowController;
        private readonly Object lockObj = new object();

        [Inject]
        public ISelectionNeededEventHandler selectionNeededEventHandler { private get; set; }

        [Inject]
        public IDatevCtiService ctiService { private get; set; }

        [Inject]
        public ICallEventHandler callEventHandler { private get; set; }

        public SelectionWindow()
        {
            InitializeComponent();
            decoratedWindowController = new DecoratedWindowController(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            decoratedWindowController.Init();

            var windowTitle = (Label)Template.FindName("WindowTitle", this);
            windowTitle.Content = DatevClient.Frontend.Resources.i18n.messages.Selection;

            var maximizeButton = (Button)Template.FindName("MaximizeButton", this);
            maximizeButton.Visibility = Visibility.Hidden;
            ResizeMode = ResizeMode.NoResize;
            Activate();
        }

        /// <summary>
        /// The window is shown before the fields are filled, and names are appended to the existing
        /// list box items.
        /// </summary>
        public void Show(Guid callId, string number, List<DatevContact> contacts)
        {
            lock (lockObj)
            {
                Show();
                log.Info($"Open addressee selection window for call {callId}");
                this.callId = callId;
                this.contacts = contacts;
                NumberLabel.Content = number;
                foreach (DatevContact contact in contacts)
                {
                    SelectionBox.Items.Add(contact.Name);
                }
            }
        }

        /// <summary>
        /// Without a selection the click does nothing. Both handler flags are set before
        /// SelectContact runs.
        /// </summary>
        private void Select(object sender, RoutedEventArgs e)
        {
            lock (lockObj)
            {
                if (SelectionBox.SelectedItem != null)
                {
                    callEventHandler.SetCallWindowOpened(callId);
                    selectionNeededEventHandler.SetWasSelected(callId);

                    ctiService.SelectContact(callId, contacts[SelectionBox.SelectedIndex]);
                    Close();
                }
            }

        }

        /// <summary>
        /// Replaces the id that Select and OnClosing report, under the same lock.
        /// </summary>
        public void UpdateCallId(Guid callId)
        {
            lock (lockObj)
            {
                this.callId = callId;
            }
        }

        /// <summary>
        /// Slides the window 360 right and 60 up over 0.4 seconds from where it is, for example
        /// from Left 100, Top 400 to 460, 340.
        /// </summary>
        public void Move()
        {
            var animationLeft = new DoubleAnimation(this.Left + 360,
                new Duration(TimeSpan.Parse("0:0:.4")));

            var animationTop = new DoubleAnimation(this.Top - 60,
                new Duration(TimeSpan.Parse("0:0:.4")));

            BeginAnimation(LeftProperty, animationLeft);
            BeginAnimation(TopProperty, animationTop);
        }

        void ISelectionWindow.Close()
        {
            Close();
        }

        /// <summary>
        /// Logs and tells the selection handler, when one is injected, that the window for the
        /// current call id is closed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            log.Info($"Closed addressee selection window for call {callId}");
            selectionNeededEventHandler?.CloseSelectionWindow(callId);
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
