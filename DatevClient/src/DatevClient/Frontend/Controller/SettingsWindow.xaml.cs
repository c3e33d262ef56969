/*
 * A WPF window for editing connection and call-handling settings, bound to itself so each property
 * reads and writes Settings.Default directly. Edits therefore change the in-memory settings at
 * once. Save persists them when already connected, while Cancel reloads the stored values and
 * pushes them back into the controls. When not connected, Save instead starts a background
 * connect, and connectInProgress makes clicks during that attempt do nothing. ApplyStatus enables
 * the full-version options by license and sets the button text to the Save or Connect message by
 * connection state.
 */
using DatevClient.Frontend.Api;
using DatevClient.Frontend.Resources.i18n;
using i18n = DatevClient.Frontend.Resources.i18n;
using DatevClient.Frontend.Util;
using DatevClient.Service;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.License.Enum;
using DatevClient.Service.Properties;
using Ninject;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DatevClient.Frontend.Controller
{
    /// <summary>
    /// Interaktionslogik für SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window, ISettingsWindow
    {
        /// <summary>
        /// Maps each control type to the dependency property whose binding ReloadBindings
        /// refreshes; only TextBox and CheckBox are registered.
        /// </summary>
        private readonly IDictionary<Type, DependencyProperty> typeMappings;
        /// <summary>
        /// True while a background connect started by Save runs, and Save ignores clicks during
        /// that time.
        /// </summary>
        private bool connectInProgress;
        private readonly DecoratedWindowController decoratedWindowController;

        [Inject] public App app { private get; set; }
        [Inject] public IAutostartService autostartService { private get; set; }
        [Inject] public IStarfaceService starfaceService { private get; set; }
        [Inject] public IWarningHandler warningHandler { private get; set; }

        /// <summary>
        /// Like the properties below, this is a pass-through to Settings.Default that raises no
        /// change notification here, so controls only show changed values after ReloadBindings
        /// updates their targets.
        /// </summary>
        public string CyterenHost
        {
            get { return Settings.Default.StarfaceHost; }
            set { Settings.Default.StarfaceHost = value; }
        }

        public string CyterenLoginId
        {
            get { return Settings.Default.StarfaceLoginId; }
            set { Settings.Default.StarfaceLoginId = value; }
        }

        public bool IgnoreIncomingCalls
        {
            get { return Settings.Default.IgnoreIncomingCalls; }
            set { Settings.Default.IgnoreIncomingCalls = value; }
        }

        public bool IgnoreOutgoingCalls
        {
            get { return Settings.Default.IgnoreOutgoingCalls; }
            set { Settings.Default.IgnoreOutgoingCalls = value; }
        }

        public bool IgnoreInternalCalls
        {
            get { return Settings.Default.IgnoreInternalCalls; }
            set { Settings.Default.IgnoreInternalCalls = value; }
        }

        public bool AutoSendToDatev
        {
            get { return Settings.Default.AutoSendToDatev;  }
            set { Settings.Default.AutoSendToDatev = value; }
        }

        public bool OnlyIdentifiedCalls
        {
            get { return Settings.Default.OnlyIdentifiedCalls; }
            set { Settings.Default.OnlyIdentifiedCalls = value; }
        }

        public bool OnlyAnsweredCalls
        {
            get { return Settings.Default.OnlyAnsweredCalls; }
            set { Settings.Default.OnlyAnsweredCalls = value; }
        }

        public bool AutoOpenNotesWindow
        {
            get { return Settings.Default.AutoOpenNotesWindow; }
            set { Settings.Default.AutoOpenNotesWindow = value; }
        }
        
        public bool OpenAfterCallAnswer
        {
            get { return Settings.Default.OpenAfterCallAnswer; }
            set { Settings.Default.OpenAfterCallAnswer = value; }
        }

        public bool ShowTrayNotifications
        {
            get { return Settings.Default.ShowTrayNotifications; }
            set { Settings.Default.ShowTrayNotifications = value; }
        }

        public bool NotifyOnlyIncomingCalls
        {
            get { return Settings.Default.NotifyOnlyIncomingCalls; }
            set { Settings.Default.NotifyOnlyIncomingCalls = value; }
        }


        /// <summary>
        /// DataContext is the window itself, so XAML bindings resolve to the settings properties
        /// above.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            decoratedWindowController = new DecoratedWindowController(this);
            DataContext = this;
            typeMappings = new Dictionary<Type, DependencyProperty>(2);
            typeMappings.Add(typeof(TextBox), TextBox.TextProperty);
            typeMappings.Add(typeof(CheckBox), System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
        }

        public void ShowSettings()
        {
            Show();
            ApplyStatus();
        }

        /// <summary>
        /// Enum.Parse throws if the stored LicenseVersion text names no LicenseVersion member, and
        /// only FULL enables the full-version options canvas. Both control updates go through
        /// app.InvokeIfNeeded.
        /// </summary>
        public void ApplyStatus()
        {
            app.InvokeIfNeeded(() =>
            {
                LicenseVersion licenseVersion = (LicenseVersion)Enum.Parse(typeof(LicenseVersion), Settings.Default.LicenseVersion);
                FullVersionOptionsCanvas.IsEnabled = LicenseVersion.FULL.Equals(licenseVersion);
                SaveButton.Content = starfaceService.Connected() ? i18n.messages.Save : i18n.messages.Connect;
            });
        }

        /// <summary>
        /// Runs when the control template is applied, so the named template parts exist. If
        /// WindowTitle or MaximizeButton is absent, the following property access throws a
        /// NullReferenceException.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            decoratedWindowController.Init();
            decoratedWindowController.EnableLogoButton();

            Label WindowTitle = (Label)Template.FindName("WindowTitle", this);
            WindowTitle.Content = i18n.messages.Settings;

            Button MaximizeButton = (Button)Template.FindName("MaximizeButton", this);
            MaximizeButton.Visibility = Visibility.Collapsed;

            ResizeMode = ResizeMode.NoResize;
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied from and to the settings by hand here, in Save and in ReloadAllBindings.
            CyterenPasswordBox.Password = Settings.Default.StarfacePassword;
            SetAutostartCheck();
            Activate();
        }

        /// <summary>
        /// Collapses rather than closes, since a closed WPF window cannot be shown again. Reload
        /// must come before ReloadAllBindings so the controls receive the stored values and not the
        /// discarded edits.
        /// </summary>
        private void Cancel(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;

            Settings.Default.Reload();
            ReloadAllBindings();
        }

        /// <summary>
        /// Example: when disconnected, the first click sets connectInProgress and starts Connect,
        /// and a second click meanwhile returns at once. The password is copied into the settings
        /// in both branches, but only the connected branch saves and hides the window.
        /// </summary>
        private void Save(object sender, RoutedEventArgs e)
        {
            if (connectInProgress)
            {
                return;
            }
            Settings.Default.StarfacePassword = CyterenPasswordBox.Password;
            if (starfaceService.Connected())
            {
                Settings.Default.Save();
                Visibility = Visibility.Collapsed;
            }
            else
            {
                connectInProgress = true;
                new Task(() =>
                {
                    try
                    {
                        // A StarfaceConnectionException shows a warning, and finally clears the
                        // flag so a later click can try again after either success or failure.
                        starfaceService.Connect();
                    }
                    catch (StarfaceConnectionException)
                    {
                        warningHandler.ShowWarning(Warning.STARFACE_UNREACHABLE);
                    }
                    finally
                    {
                        connectInProgress = false;
                    }
                }).Start();
            }
        }

        private void ReloadAllBindings()
        {
            CyterenPasswordBox.Password = Settings.Default.StarfacePassword;
            ReloadBindings<TextBox>();
            ReloadBindings<CheckBox>();
            SetAutostartCheck();
        }

        /// <summary>
        /// Refreshes each control of type T from its source via UpdateTarget, skipping controls
        /// with no binding on the mapped property. T must be a key in typeMappings, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        private void ReloadBindings<T>() where T : FrameworkElement
        {
            var children = TreeHelper.FindChildren<T>(this);
            foreach (var element in children)
            {
                BindingExpression binding = element.GetBindingExpression(typeMappings[typeof(T)]);
                if (binding != null)
                {
                    binding.UpdateTarget();
                }
            }
        }

        /// <summary>
        /// Reads the actual autostart-on-logon state from autostartService rather than from
        /// Settings, so the checkbox also matches the system after Cancel.
        /// </summary>
        private void SetAutostartCheck()
        {
            AutostartCheck.IsChecked = autostartService.IsAutostartOnLogonSet();
        }

        /// <summary>
        /// Applied immediately through autostartService rather than on Save, so Cancel does not
        /// undo it.
        /// </summary>
        private void SetAutostart(object sender, RoutedEventArgs e)
        {
            autostartService.SetAutostartOnLogon();
        }

        private void UnsetAutostart(object sender, RoutedEventArgs e)
        {
            autostartService.UnsetAutostartOnLogon();
        }
    }
}
