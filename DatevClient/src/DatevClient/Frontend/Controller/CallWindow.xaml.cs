/*
 * Shows one call in its own window: number, state text, contact details, an editable journal note
 * and a ring or call duration counter refreshed every 500 ms. Show and UpdateData store the latest
 * call data, state text and contact, and choose the time the counter runs from. UpdateShownData
 * then copies the stored values into the labels on the UI thread. Show stores the data before the
 * first base.Show because OnApplyTemplate reads the call direction when the template is applied.
 * The timer thread and the update paths share baseTimeTicks through baseTimeLock, and closing
 * disposes the timer and reports the call id to the call event handler.
 */
using Datev.Cti.Buddylib;
using DatevClient.DatevSddModel;
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Api.Model;
using log4net;
using Ninject;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;

namespace DatevClient.Frontend.Controller
{
    /// <summary>
    /// Interaktionslogik für CallWindow.xaml
    /// </summary>
    public partial class CallWindow : Window, ICallWindow
    {
        /// <summary>
        /// Glyphs for the stretch button: UP is set when the window switches to a large storyboard,
        /// DOWN when it switches to a small one.
        /// </summary>
        private const string DOUBLE_CHEVRON_UP = "\uF102";
        private const string DOUBLE_CHEVRON_DOWN = "\uF103";
        /// <summary>
        /// Timer interval in milliseconds, so the duration label is recomputed twice per second.
        /// </summary>
        private const int CALL_DURATION_UPDATE_MILLIS = 500;
        private readonly DecoratedWindowController decoratedWindowController;
        /// <summary>
        /// Set after the first Show; later Show and UpdateData calls refresh the labels instead of
        /// opening the window again.
        /// </summary>
        private bool isShown = false;
        /// <summary>
        /// Whether the addressee selection row is shown; SetSelectable and StretchButton_Click
        /// choose their storyboards by it.
        /// </summary>
        private bool IsSelectable;

        [Inject]
        public App app { private get; set; }

        [Inject]
        public ISelectionNeededEventHandler selectionNeededEventHandler { private get; set; }

        [Inject]
        public IDatevCtiService ctiService { private get; set; }

        [Inject]
        public ICallEventHandler callEventHandler { private get; set; }

        private IDatevCtiData datevCtiData;
        private String callState;
        private DatevContact contact;
        private readonly Timer durationTimer = new Timer(CALL_DURATION_UPDATE_MILLIS);
        private readonly Object baseTimeLock = new object();
        /// <summary>
        /// Ticks of the local start or connect time the counter measures from; written in
        /// UpdateData and read in GetCallDurationString, both under baseTimeLock.
        /// </summary>
        private long baseTimeTicks;

        public CallWindow()
        {
            InitializeComponent();
            decoratedWindowController = new DecoratedWindowController(this);

            // System.Timers.Timer raises Elapsed on a pool thread, so the label write is sent
            // through app.InvokeIfNeeded to reach the UI thread.
            durationTimer.Elapsed += (e, ea) =>
            {
                app.InvokeIfNeeded(() =>
                {
                    DurationLabel.Content = GetCallDurationString();
                });
            };
        }

        /// <summary>
        /// The title-bar parts exist only once the template is applied, so the controller is
        /// initialised here. datevCtiData must already be set, because the title depends on the
        /// call direction.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            decoratedWindowController.Init();
            durationTimer.Start();

            var windowTitle = (Label)Template.FindName("WindowTitle", this);
            if (datevCtiData.Direction == ENUM_DIRECTION.eDirOutgoing)
            {
                windowTitle.Content = DatevClient.Frontend.Resources.i18n.messages.OutgoingCall;
            }
            else
            {
                windowTitle.Content = DatevClient.Frontend.Resources.i18n.messages.IncomingCall;
            }

            // The call window has a fixed size, so maximize is hidden and resizing is turned off.
            // With maximize hidden, a double-click on the title grid drags instead of maximizing.
            var maximizeButton = (Button)Template.FindName("MaximizeButton", this);
            maximizeButton.Visibility = Visibility.Hidden;
            ResizeMode = ResizeMode.NoResize;
            UpdateShownData();
            Activate();
        }

        /// <summary>
        /// Stores the data first. On the first call it seeds the duration label, starts the timer,
        /// shows the window on the UI thread, and sets the selection row from the selection
        /// handler's answer for this call. CallID must parse as a Guid. Later calls only refresh
        /// the shown data.
        /// </summary>
        public void Show(IDatevCtiData datevCtiData, String callState, DatevContact contact, CallEvent callEvent)
        {
            UpdateData(datevCtiData, callState, contact, callEvent);
            if (!isShown)
            {
                log.Info($"Open call window for call {datevCtiData.CallID}");
                app.InvokeIfNeeded(() =>
                {
                    DurationLabel.Content = GetCallDurationString();
                });
                durationTimer.Start();

                app.InvokeIfNeeded(() =>
                {
                    base.Show();
                    SetSelectable(selectionNeededEventHandler.IsSelectable(Guid.Parse(datevCtiData.CallID)));
                });
                isShown = true;
            }
            else
            {
                UpdateShownData();
            }
        }

        /// <summary>
        /// Replaces the stored values and switches the counter caption and base by call state.
        /// Offered counts ring time from LocalStartTime, and connected counts call time from
        /// LocalConnectTime. Any other state keeps the previous base.
        /// </summary>
        public void UpdateData(IDatevCtiData datevCtiData, String callState, DatevContact contact, CallEvent callEvent)
        {
            this.datevCtiData = datevCtiData;
            this.callState = callState;
            this.contact = contact;
            // Only the base is set under the lock: the timer's label update on the UI thread takes
            // it too, so waiting for the UI thread while holding it would deadlock.
            switch (datevCtiData.CallState)
            {
                case ENUM_CALLSTATE.eCSOffered:
                    app.InvokeIfNeeded(() =>
                    {
                        DurationDescriptionLabel.Content = DatevClient.Frontend.Resources.i18n.messages.RingDuration;
                    });
                    lock (baseTimeLock) baseTimeTicks = callEvent.LocalStartTime.Ticks;
                    break;
                case ENUM_CALLSTATE.eCSConnected:
                    app.InvokeIfNeeded(() =>
                    {
                        DurationDescriptionLabel.Content = DatevClient.Frontend.Resources.i18n.messages.CallDuration;
                    });
                    lock (baseTimeLock) baseTimeTicks = callEvent.LocalConnectTime.Ticks;
                    break;
            }
            if (isShown)
            {
                UpdateShownData();
            }
        }

        /// <summary>
        /// All label writes run on the UI thread. Once the call is absent or finished the timer
        /// stops, which freezes the last shown duration.
        /// </summary>
        private void UpdateShownData()
        {
            app.InvokeIfNeeded(() =>
            {
                if (ENUM_CALLSTATE.eCSAbsence.Equals(datevCtiData.CallState) ||
                    ENUM_CALLSTATE.eCSFinished.Equals(datevCtiData.CallState))
                {
                    durationTimer.Stop();
                }

                StateLabel.Content = callState;
                // A called number of "0" is shown as the unknown text.
                if ("0".Equals(datevCtiData.CalledNumber))
                {
                    PhoneNoLabel.Content = DatevClient.Frontend.Resources.i18n.messages.Unknown;
                }
                else
                {
                    PhoneNoLabel.Content = datevCtiData.CalledNumber;
                }
                // The note is copied in only while the journal box is empty, so text the user has
                // typed is not replaced by later updates.
                if ("".Equals(JournalTextBox.Text))
                {
                    JournalTextBox.Text = datevCtiData.Note;
                }

                // Without a contact, the contact labels keep whatever they showed before.
                if (contact == null)
                {
                    return;
                }

                NameLabel.Content = contact.Name;
                // With several addresses only the street label gets the notice; the zip, city and
                // nation labels are left unchanged.
                if (contact.MultipleAddresses)
                {
                    StreetLabel.Content = DatevClient.Frontend.Resources.i18n.messages.MultipleAddresses;
                }
                else
                {
                    StreetLabel.Content = contact.Address.Street;
                    ZipcodeLabel.Content = contact.Address.ZipCode;
                    CityLabel.Content = contact.Address.City;
                    NationLabel.Content = contact.Address.Nation;
                }

                // This block only ever makes the email panel visible. If there is neither a
                // multiple-email flag nor a non-empty email, the panel keeps its current
                // visibility.
                if (contact.MultipleEmails)
                {
                    EmailPanel.Visibility = Visibility.Visible;
                    EmailLabel.Content = DatevClient.Frontend.Resources.i18n.messages.MultipleEmails;
                }
                else if (!string.IsNullOrEmpty(contact.Email))
                {
                    EmailPanel.Visibility = Visibility.Visible;
                    EmailLabel.Content = contact.Email;
                }

                // Only an Addressee contact has a type to show.
                if (!(contact is Addressee addressee)) return;
                TypeLabel.Content = addressee.Type;
            });
        }

        /// <summary>
        /// Known heights come in pairs 35 apart, matching the selection row: 300 and 500 without
        /// the row, 335 and 535 with it. Becoming selectable at 300 starts SmallSelectWindow and
        /// opens the row, and at 500 it starts LargeSelectWindow; becoming unselectable reverses
        /// this from 335 or 535. At any other height the layout is untouched, but IsSelectable is
        /// still stored.
        /// </summary>
        private void SetSelectable(bool isSelectable)
        {
            IsSelectable = isSelectable;
            if (IsSelectable)
            {
                if (Height == 300f)
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("SmallSelectWindow"));
                    SelectRow.Height = new GridLength(35);
                }
                else if (Height == 500f)
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("LargeSelectWindow"));
                    SelectRow.Height = new GridLength(35);
                }
            }
            else
            {
                if (Height == 335f)
                {
                    SelectRow.Height = new GridLength(0);
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("SmallWindow"));
                }
                else if (Height == 535f)
                {
                    SelectRow.Height = new GridLength(0);
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("LargeWindow"));
                }
            }
        }

        /// <summary>
        /// Toggles between the small and large form of the current mode by exact height. In
        /// selectable mode it goes large only from 335 and otherwise small; in plain mode it goes
        /// large only from 300 and otherwise small. The button glyph follows the chosen direction.
        /// </summary>
        private void StretchButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsSelectable)
            {
                if (Height == 335)
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("LargeSelectWindow"));
                    StretchButton.Content = DOUBLE_CHEVRON_UP;
                }
                else
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("SmallSelectWindow"));
                    StretchButton.Content = DOUBLE_CHEVRON_DOWN;
                }
            }
            else
            {
                if (Height == 300)
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("LargeWindow"));
                    StretchButton.Content = DOUBLE_CHEVRON_UP;
                }
                else
                {
                    BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("SmallWindow"));
                    StretchButton.Content = DOUBLE_CHEVRON_DOWN;
                }
            }
        }

        /// <summary>
        /// Copies the base under the lock, then formats whole seconds since it: mm:ss under an
        /// hour, otherwise h:mm:ss with unpadded hours. Example: 125 s gives 02:05; 3725 s gives
        /// 3725/3600 = 1, (3725/60)%60 = 2 and 3725%60 = 5, so 1:02:05.
        /// </summary>
        private String GetCallDurationString()
        {
            long baseTimeTicks = 0;
            lock (baseTimeLock)
            {
                baseTimeTicks = this.baseTimeTicks;
            }
            long totalSeconds = (DateTime.Now.Ticks - baseTimeTicks) / TimeSpan.TicksPerSecond;
            if (totalSeconds >= (60 * 60))
            {
                return $"{totalSeconds / (60 * 60)}:{((totalSeconds / 60) % 60):00}:{(totalSeconds % 60):00}";
            }
            else
            {
                return $"{totalSeconds / 60:00}:{totalSeconds % 60:00}";
            }
        }

        /// <summary>
        /// Opens the addressee selection window for this call's id through the selection handler
        /// and then moves it.
        /// </summary>
        private void ChangeAddressee(object sender, RoutedEventArgs e)
        {
            app.InvokeIfNeeded(() =>
            {
                var selectionWindowCallId = Guid.Parse(datevCtiData.CallID);
                selectionNeededEventHandler.OpenSelectionWindow(selectionWindowCallId);
                selectionNeededEventHandler.MoveSelectionWindow(selectionWindowCallId);
            });
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes the journal text into the call data and appends it through the CTI service; the
        /// window closes only if that succeeds. An empty-journal exception leaves the window open
        /// with a red border, which the next edit clears.
        /// </summary>
        private void SendNoteToDatev(object sender, RoutedEventArgs e)
        {
            try
            {
                datevCtiData.Note = JournalTextBox.Text;
                ctiService.AppendCallNote(datevCtiData);
                Close();
            }
            catch (DatevEmptyJournalException)
            {
                JournalTextBox.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }

        /// <summary>
        /// Disposes the timer so no further ticks reach the labels, logs, and tells the call event
        /// handler, when one is injected, that this call's window is gone. CallID must parse as a
        /// Guid.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            durationTimer.Dispose();
            var callId = Guid.Parse(datevCtiData.CallID);
            log.Info($"Closed call window for call {callId}");
            callEventHandler?.CloseCallWindow(callId);
        }

        private void JournalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // ClearValue removes the local red brush, so the border returns to its styled value.
            JournalTextBox.ClearValue(Control.BorderBrushProperty);
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
