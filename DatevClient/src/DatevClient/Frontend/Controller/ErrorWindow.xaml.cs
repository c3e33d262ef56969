/*
 * Shows an error message in a fixed-size decorated window. When given a non-negative exit code, it
 * ends the process with that code as the window closes. Show stores the message before showing so
 * OnApplyTemplate can put it into the text box.
 */
using DatevClient.Frontend.Api;
using Ninject;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DatevClient.Frontend.Controller
{
    /// <summary>
    /// Interaktionslogik für ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window, IErrorWindow
    {
        private string msg;
        private readonly DecoratedWindowController decoratedWindowController;
        /// <summary>
        /// -1 means no process exit on close; Show overwrites it.
        /// </summary>
        private int exitCode = -1;

        public ErrorWindow()
        {
            InitializeComponent();
            decoratedWindowController = new DecoratedWindowController(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            decoratedWindowController.Init();

            var windowTitle = (Label)Template.FindName("WindowTitle", this);
            windowTitle.Content = DatevClient.Frontend.Resources.i18n.messages.Error;

            var maximizeButton = (Button)Template.FindName("MaximizeButton", this);
            maximizeButton.Visibility = Visibility.Hidden;
            ResizeMode = ResizeMode.NoResize;

            ErrorTextbox.Text = msg;

            Activate();
        }

        public void Show(string msg, int exitCode)
        {
            this.exitCode = exitCode;
            this.msg = msg;
            Show();
        }

        private void Close(object sender, RoutedEventArgs e)
		{
			base.Close();
        }

        /// <summary>
        /// A negative code returns here and the window closes normally; otherwise Environment.Exit
        /// ends the process with that code.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (exitCode < 0) { return; } //exitCode is only set when the error window is the applications entry point
            Environment.Exit(exitCode);
        }
    }
}
