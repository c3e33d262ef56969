using DatevClient.DatevSddModel;
using DatevClient.Frontend.Api;
using DatevClient.Frontend.Resources.i18n;
using DatevClient.Service;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Model;
using DatevClient.Service.Model;
using DatevClient.Service.Properties;
using Datev.Cti.Buddylib;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DatevClient.Frontend.EventHandler
{
    /// <summary>
    /// Handles all occurring incoming call events.
    /// </summary>
    partial class CallEventHandler : ICallEventHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// <see cref="App"/>
        /// </summary>
        [Inject]
        public App app { private get; set; }

        /// <summary>
        /// <see cref="ITrayController"/>
        /// </summary>
        [Inject]
        public ITrayController trayController { private get; set; }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler"/>
        /// </summary>
        [Inject]
        public ISelectionNeededEventHandler selectionNeededEventHandler { private get; set; }

        /// <summary>
        /// <see cref="IDatevCtiService"/>
        /// </summary>
        [Inject]
        public IDatevCtiService datevCtiService { private get; set; }

        /// <summary>
        /// Contains all open or pending open <see cref="ICallWindow"/> for each call id. It contains a tuple of <see cref="ICallWindow"/> and <see cref="IDatevCtiData"/>. Also it contains a flag whether the window is still pending to be opened or updated.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<ICallWindow, IDatevCtiData, bool>> callWindows = new Dictionary<Guid, Tuple<ICallWindow, IDatevCtiData, bool>>();

        /// <summary>
        /// maps each <see cref="CallState"/> to a localized message string
        /// </summary>
        private readonly Dictionary<CallState, string> msg = new Dictionary<CallState, string>(7);

        /// <summary>
        /// Lock for synchronization of multi-threading access
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public CallEventHandler()
        {
            // Offered and Ringing share the same text, so a balloon for either state reads the
            // same; every state looked up later through msg must be one of these seven or the
            // indexer throws KeyNotFoundException.
            msg.Add(CallState.RINGBACK, messages.Ringing);
            msg.Add(CallState.RINGING, messages.Ringing);
            msg.Add(CallState.CONNECTED, messages.Connected);
            msg.Add(CallState.REDIRECTED, messages.Redirected);
            msg.Add(CallState.TRANSFERED, messages.Transferred);
            msg.Add(CallState.HANGUP, messages.Finished);
            msg.Add(CallState.UNANSWERED, messages.Missed);
        }

        /// <summary>
        /// <see cref="ICallEventHandler.HandleCallEvent(Guid, IDatevCtiData, CallEvent, DatevContact)"/>
        /// </summary>
        public void HandleCallEvent(Guid callId, IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact foundContact)
        {
            // Monitor is used instead of lock so the finally block below can run the window update
            // and close step before the lock is released, including after an early return.
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                trayController.SetCallData(datevCtiData, callEvent, foundContact);

                // Show notification
                if (Settings.Default.ShowTrayNotifications)
                {
                    // Show notification of first ring, incoming redirect or outgoing calls
                    // If NotifyOnlyIncomingCalls option is set, then suppress notification on offered call states (e.g. outgoing calls)
                    if (CallState.RINGING.Equals(callEvent.State) || (CallState.REDIRECTED.Equals(callEvent.State)) || (CallState.RINGBACK.Equals(callEvent.State) && !Settings.Default.NotifyOnlyIncomingCalls))
                    {
                        // Title is the localized state text; body is the addressee name and the
                        // called number on two lines.
                        trayController.Notify(msg[callEvent.State], string.Format("{0}\n{1}", datevCtiData.Adressatenname, datevCtiData.CalledNumber), BalloonIcon.None);
                    }
                }

                // Show notes window
                if (Settings.Default.AutoOpenNotesWindow || callWindows.ContainsKey(callId) || selectionNeededEventHandler.WasSelected(callId))
                {
                    // Show notes according to user settings or already open notes window for call indicates that this is a running call probably already answered

                    if (Settings.Default.OpenAfterCallAnswer)
                    {
                        // It is possible that the 'Ringing' event handling is too late and call event is already connected
                        if (!ENUM_CALLSTATE.eCSConnected.Equals(datevCtiData.CallState) && !ENUM_CALLSTATE.eCSFinished.Equals(datevCtiData.CallState))
                        {
                            // Returning here still runs the finally block, so an already tracked
                            // window is updated even while the call is not yet answered.
                            return;
                        }
                    }

                    // Check whether the call window was created brand new, so a selection was not needed and was not already handled before by event handling thread
                    // For this case the 'queued' flag must not avoid opening or updating call window
                    bool freshCallWindow = false;
                    if (!callWindows.ContainsKey(callId))
                    {
                        freshCallWindow = true;
                        // The entry is written inside the UI-thread call; the read of
                        // callWindows[callId] just below relies on InvokeIfNeeded having finished
                        // before it returns.
                        app.InvokeIfNeeded(() =>
                        {
                            // A new window starts with the pending flag set, which is cleared once
                            // Show has run for it.
                            callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(Ninjector.GetKernel().Get<ICallWindow>(), datevCtiData, true);
                        });
                    }

                    // Check whether there is a call window, possibly already starting responsibility (opening or updating) by itself
                    Tuple<ICallWindow, IDatevCtiData, bool> callInfo = callWindows[callId];
                    // A pending flag on an existing entry means the window is being opened or
                    // updated elsewhere and will pull the data itself, so handling stops here; a
                    // fresh entry is always handled.
                    if (callInfo.Item3 && !freshCallWindow)
                    {
                        // As the window wasn't created brand new and was already queued for creation or update, just discontinue handling as call window will update itself
                        return;
                    }

                    // While a contact choice is still open, the selection window is shown in place
                    // of the notes window.
                    if (selectionNeededEventHandler.IsSelectionNeeded(callId))
                    {
                        // Open selection when no unique answer exists and user could select the opposite call' part
                        selectionNeededEventHandler.OpenSelectionWindow(callId);
                    }
                    else
                    {
                        // Open calling window of an ongoing call of queue it for updating
                        callInfo.Item1.Show(datevCtiData, msg[callEvent.State], foundContact, callEvent);
                        // Tuples are immutable, so clearing the pending flag means storing a new
                        // tuple with the latest data.
                        if (callInfo.Item3)
                        {
                            callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(callInfo.Item1, datevCtiData, false);
                        }
                    }
                }
            }
            finally
            {
                // Only update window if no else the pending window will update itself after it was opened
                if (callWindows.ContainsKey(callId))
                {
                    // This runs on every exit path, including the early returns, so any tracked
                    // window always receives the latest call data and state text.
                    Tuple<ICallWindow, IDatevCtiData, bool> callInfo = callWindows[callId];
                    callInfo.Item1.UpdateData(datevCtiData, msg[callEvent.State], foundContact, callEvent);
                    // The latest data is stored so CloseCallWindow can later check whether the
                    // call has finished.
                    callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(callInfo.Item1, datevCtiData, callInfo.Item3);
                    // Close finished call window
                    if (ENUM_CALLSTATE.eCSFinished.Equals(datevCtiData.CallState) || ENUM_CALLSTATE.eCSAbsence.Equals(datevCtiData.CallState))
                    {
                        // Only close call window for outgoing ones. For incoming call windows it is advised to stay open after call has finished
                        // In this case it depends on special user settings which close the windows
                        if (callInfo.Item3)
                        {
                            // Only entries whose pending flag is still set are removed on finish
                            // or absence; the others stay until CloseCallWindow is called for
                            // them.
                            CloseCall(callId);
                        }
                    }
                }

                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Clears the pending flag once the window has actually opened, so later events update it
        /// directly; an unknown call id is ignored.
        /// </summary>
        public void SetCallWindowOpened(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!callWindows.ContainsKey(callId))
                {
                    return;
                }

                Tuple<ICallWindow, IDatevCtiData, bool> callInfo = callWindows[callId];
                callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(callInfo.Item1, callInfo.Item2, false);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ICallEventHandler.OpenCallWindow"/>
        /// </summary>
        public void OpenCallWindow(IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact contact)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                Guid callId = Guid.Parse(datevCtiData.CallID);
                // An entry with a cleared pending flag already has a shown window, so a second one
                // is not created.
                if (callWindows.ContainsKey(callId) && !callWindows[callId].Item3)
                {
                    // If call window was already open prior this request, just discontinue
                    return;
                }

                app.InvokeIfNeeded(() =>
                {
                    if (selectionNeededEventHandler.IsSelectionNeeded(callId))
                    {
                        // Open selection when no unique answer exists and user could select the opposite call' part
                        selectionNeededEventHandler.OpenSelectionWindow(callId);
                    }
                    else
                    {
                        // The pending flag starts cleared because Show is called right away.
                        callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(Ninjector.GetKernel().Get<ICallWindow>(), datevCtiData, false);
                        callWindows[callId].Item1.Show(datevCtiData, msg[callEvent.State], contact, callEvent);
                    }
                });
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ICallEventHandler.CloseCallWindow"/>
        /// </summary>
        public void CloseCallWindow(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!callWindows.ContainsKey(callId))
                {
                    return;
                }

                Tuple<ICallWindow, IDatevCtiData, bool> callInfo = callWindows[callId];
                // A finished or absent call is removed entirely; otherwise the entry is kept and
                // marked pending, so the next call event can show the window again.
                if (ENUM_CALLSTATE.eCSFinished.Equals(callInfo.Item2.CallState) || ENUM_CALLSTATE.eCSAbsence.Equals(callInfo.Item2.CallState))
                {
                    CloseCall(callId);
                }
                else
                {
                    // Keeping the entry marks the call as known, and that alone makes
                    // HandleCallEvent reopen the window even when automatic opening is off.
                    callWindows[callId] = new Tuple<ICallWindow, IDatevCtiData, bool>(callInfo.Item1, callInfo.Item2, true);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Callers must hold lockObj; this removes the call from this handler, from the selection
        /// handler and from the service.
        /// </summary>
        private void CloseCall(Guid callId)
        {
            log.Info($"Removing closed call window for call {callId}");
            callWindows.Remove(callId);
            selectionNeededEventHandler.CloseCall(callId);
            datevCtiService.CloseCall(callId);
        }
    }
}
