/*
 * Turns phone system call events into DATEV CTI notifications and keeps state for each call until
 * it is closed or cleared. HandleCallEvent filters events by settings, builds an IDatevCtiData and
 * maps the call state. It lets DatevCallDataComponent merge the data and identify the contact,
 * then calls PushCtiData, which sends NewCall, CallStateChanged or CallAdressatChanged to the
 * DATEV object found through GetActiveObject. For each call, knownCalls holds the latest event,
 * whether DATEV has already been sent NewCall and the user's note. Every public method holds
 * lockObj, and the private helpers expect the caller to hold it. If a DatevException reaches the
 * handler, an error is shown, the phone system is disconnected and all call state is dropped.
 */
using Datev.Cti.Buddylib;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Api.Model;
using DatevClient.DatevSddModel;
using DatevClient.Service.Model;
using DatevClient.Service.Properties;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Ninject;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// A component handling calls.
    /// </summary>
    internal class DatevCallComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Map of known active calls and call states.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<CallEvent, bool, string>> knownCalls = new Dictionary<Guid, Tuple<CallEvent, bool, string>>();

        /// <summary>
        /// Lock object for synchronizing all access methods.
        /// </summary>
        private readonly object lockObj = new object();

        [Inject]
        public DatevCallDataComponent callDataComponent { private get; set; }
        [Inject]
        public ICallEventHandler callEventHandler { private get; set; }
        [Inject]
        public IStarfaceService starfaceService { private get; set; }
        [Inject]
        public IErrorHandler errorHandler { private get; set; }
        /// <summary>
        /// Supplies the country code that FormatPhonenumber uses.
        /// </summary>
        [Inject]
        public UciLineConfigComponent lineConfigComponent { private get; set; }

        /// <summary>
        /// <para>
        ///   Tries to identify and insert the call entry to Datev.
        /// </para>
        ///
        /// <see cref="DatevCallDataComponent.UpdateCallData(Guid, ref IDatevCtiData, out DatevContact)"/>
        ///
        /// <see cref="CallEventConsumer.OnMessage"/>
        /// </summary>
        /// <param name="callEvent">A call event.</param>
        public void HandleCallEvent(CallEvent callEvent)
        {
            // Every method that reads or writes knownCalls holds this lock.
            Monitor.Enter(lockObj);
            try
            {
                // An ignored event returns before any state is touched, so an ignored call never
                // enters knownCalls and never reaches DATEV. IsCaller true means this side placed
                // the call.
                if (Settings.Default.IgnoreIncomingCalls && !callEvent.IsCaller)
                {
                    return;
                }

                if (Settings.Default.IgnoreOutgoingCalls && callEvent.IsCaller)
                {
                    return;
                }

                if (Settings.Default.IgnoreInternalCalls && callEvent.IsInternal)
                {
                    return;
                }

                // A fresh object is built for every event. Values that DATEV or the user supplied,
                // such as the note, carry over only through knownCalls.
                IDatevCtiData datevCtiData = new DatevCtiData();

                // CallId
                datevCtiData.CallID = callEvent.Id.ToString();

                // Direction
                datevCtiData.Direction = callEvent.IsCaller ? ENUM_DIRECTION.eDirOutgoing : ENUM_DIRECTION.eDirIncoming;

                // Begin and End time
                datevCtiData.Begin = callEvent.StartTime;
                datevCtiData.End = callEvent.EndTime;

                // Called Number
                datevCtiData.CalledNumber = FormatPhonenumber(callEvent.IsCaller ? callEvent.CalledNumber : callEvent.CallerNumber);

                // Gesprächspartnername
                datevCtiData.Adressatenname = string.Copy(callEvent.IsCaller ? callEvent.CalledName : callEvent.CallerName);

                // Note
                if (knownCalls.ContainsKey(callEvent.Id))
                {
                    // Restores the note stored by PushCallNote, so a later state change does not
                    // send a blank note.
                    datevCtiData.Note = knownCalls[callEvent.Id].Item3;
                }

                // DatenQuelle
                if (callEvent.IsInternal)
                {
                    // Marks names that come from the phone system rather than DATEV. Internal
                    // calls count as users, and external calls with a name count as contacts.
                    // Otherwise the source keeps its DatevCtiData default.
                    datevCtiData.DataSource = DataSource.STARFACE_Users;
                }
                else if (!string.IsNullOrEmpty(datevCtiData.Adressatenname))
                {
                    datevCtiData.DataSource = DataSource.STARFACE_Contacts;
                }

                if (datevCtiData.DataSource.Equals(DataSource.STARFACE_Contacts) || datevCtiData.DataSource.Equals(DataSource.STARFACE_Users))
                {
                    // strip the prefix before ':' from the name
                    if (datevCtiData.Adressatenname.Contains(":"))
                    {
                        try
                        {
                            // Keeps only the text between the first and second colon, trimmed. For
                            // example, "Team: Support" becomes "Support", and "a:b:c" becomes "b".
                            datevCtiData.Adressatenname = datevCtiData.Adressatenname.Split(':')[1].Trim();
                        }
                        catch (Exception)
                        {
                            //do nothing
                        }
                    }
                }

                DatevContact foundContact;
                {
                    // States without a case leave CallState at its DatevCtiData default.
                    switch (callEvent.State)
                    {
                        case CallState.RINGING:
                        case CallState.RINGBACK:
                        case CallState.REDIRECTED:
                            datevCtiData.CallState = ENUM_CALLSTATE.eCSOffered;
                            break;

                        case CallState.CONNECTED:
                        case CallState.TRANSFERED:
                            datevCtiData.CallState = ENUM_CALLSTATE.eCSConnected;
                            break;

                        case CallState.HANGUP:
                            datevCtiData.CallState = ENUM_CALLSTATE.eCSFinished;
                            break;

                        case CallState.UNANSWERED:
                            datevCtiData.CallState = ENUM_CALLSTATE.eCSAbsence;
                            break;
                    }

                    log.Debug($"Original CallState: {callEvent.State} - {datevCtiData.CallState}");
                    // If the first event seen for a call already maps to connected and is not a
                    // transfer, it is rewritten as ringing/offered, so DATEV first sees the call
                    // as offered. The change is made on callEvent as well, so the stored event and
                    // callEventHandler see RINGING.
                    if (!knownCalls.ContainsKey(callEvent.Id) && !CallState.TRANSFERED.Equals(callEvent.State) && ENUM_CALLSTATE.eCSConnected.Equals(datevCtiData.CallState))
                    {
                        //STARFACE mixes these states when we introduce a newCall event from outbound gateway
                        //So we have to set new state, otherwise call would be in wrong state in DATEV (but with right NEW event....ONLY DiSPLAY ISSUE)
                        callEvent.State = CallState.RINGING;
                        datevCtiData.CallState = ENUM_CALLSTATE.eCSOffered;

                        log.Debug($"CallState changed to: {callEvent.State} - {datevCtiData.CallState}");
                    }

                    // Returns true for a new call or when the merged data differs from the stored
                    // entry. If it returns false, a repeated identical event is dropped: nothing
                    // is stored, pushed or passed to callEventHandler.
                    if (callDataComponent.UpdateCallData(callEvent.Id, ref datevCtiData, out foundContact))
                    {
                        if (!knownCalls.ContainsKey(callEvent.Id))
                        {
                            // New entry, not yet announced to DATEV, with no note.
                            knownCalls[callEvent.Id] = Tuple.Create(callEvent, false, string.Empty);
                        }
                        else
                        {
                            // Replaces only the event and keeps the announced flag and the note.
                            knownCalls[callEvent.Id] = Tuple.Create(callEvent, knownCalls[callEvent.Id].Item2, knownCalls[callEvent.Id].Item3);
                        }

                        try
                        {
                            // knownCalls must already hold this call, because PushCtiData reads
                            // the entry through the indexer in its NewCall branch and would throw
                            // KeyNotFoundException otherwise.
                            PushCtiData(callEvent, datevCtiData);

                            callEventHandler.HandleCallEvent(callEvent.Id, datevCtiData, callEvent, foundContact);
                        }
                        catch (DatevException)
                        {
                            // Only DatevException is caught. Any other exception propagates, and
                            // the finally block still releases the lock.
                            HandleDatevException();
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Pushes the notice call Datev
        /// </summary>
        /// <param name="datevCtiData">The data.</param>
        public void PushCallNote(IDatevCtiData datevCtiData)
        {
            Monitor.Enter(lockObj);
            try
            {
                // The DATEV object is fetched first, so when DATEV is not running the
                // DatevException reaches the caller uncaught and knownCalls stays unchanged.
                var datevNotification = GetDatevCtiNotification();
                // CallID must be a Guid string, because Guid.Parse throws FormatException
                // otherwise.
                var callId = Guid.Parse(datevCtiData.CallID);
                // The note goes out as a state change for a call DATEV already knows. Otherwise,
                // including for ids missing from knownCalls, it goes out as a new call.
                if (knownCalls.ContainsKey(callId) && knownCalls[callId].Item2)
                {
                    datevNotification.CallStateChanged(datevCtiData);
                    log.Info($"Pushed DATEV Click CallStateChanged event to DATEV: {datevCtiData}");
                }
                else
                {
                    datevNotification.NewCall(datevCtiData);
                    log.Info($"Pushed DATEV Click NewCall event to DATEV: {datevCtiData}");
                }

                if (knownCalls.ContainsKey(callId))
                {
                    // Marks the call as announced and stores the note. The next HandleCallEvent
                    // then copies this note, and PushCtiData sends CallStateChanged instead of
                    // NewCall. Ids that are not known are not added.
                    knownCalls[callId] = Tuple.Create(knownCalls[callId].Item1, true, datevCtiData.Note);
                }
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <para>
        /// Selects the provided contact to call identified by the provided call id.
        /// </para>
        /// <para>
        /// This method is used to re propose a call to Datev.
        /// </para>
        ///
        /// <see cref="DatevCallDataComponent.SelectContact(Guid, DatevContact)"/>
        ///
        /// <see cref="ISelectContactForm.SelectContact(DatevContact)"/>
        /// </summary>
        /// <param name="callId">The call id.</param>
        /// <param name="contact">The contact to select.</param>
        public void SelectContact(Guid callId, DatevContact contact)
        {
            Monitor.Enter(lockObj);
            try
            {
                // Returns null when the data component no longer has the call, for example after
                // CloseCall or a clear.
                var datevCtiData = callDataComponent.SelectContact(callId, contact);
                if (datevCtiData == null)
                {
                    return;
                }

                if (knownCalls.ContainsKey(callId))
                {
                    // When DATEV already knows the call, the new contact is sent as an addressee
                    // change. Otherwise the data goes through PushCtiData, whose auto-send filters
                    // may still hold it back.
                    if (knownCalls[callId].Item2)
                    {
                        GetDatevCtiNotification().CallAdressatChanged(datevCtiData);
                        log.Info($"Pushed CallAdressatChanged event to DATEV: {datevCtiData}");
                    }
                    else
                    {
                        PushCtiData(knownCalls[callId].Item1, datevCtiData);
                    }

                    // The handler is told about the new contact even when PushCtiData sent
                    // nothing.
                    callEventHandler.HandleCallEvent(callId, datevCtiData, knownCalls[callId].Item1, contact);
                }
            }
            catch (DatevException)
            {
                // Covers the DATEV lookup in both branches, including the one inside PushCtiData.
                HandleDatevException();
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Closes the call identified by the provided call id.
        /// </summary>
        /// <param name="callId">The call id.</param>
        public void CloseCall(Guid callId)
        {
            Monitor.Enter(lockObj);
            try
            {
                // Both maps drop the call. Removing an id that is missing does nothing.
                callDataComponent.CloseCall(callId);

                if (knownCalls.ContainsKey(callId))
                {
                    knownCalls.Remove(callId);
                }
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Clears all known call data.
        /// </summary>
        public void ClearCallData()
        {
            Monitor.Enter(lockObj);
            try
            {
                // Clear relies on the caller holding lockObj. HandleDatevException calls it from
                // inside locked methods, which works because Monitor is reentrant.
                Clear();
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// Clears all known call data.
        /// </summary>
        private void Clear()
        {
            callDataComponent.ClearCallData();
            knownCalls.Clear();
        }

        /// <summary>
        /// Pushes the provided call data as event to Datev.
        ///
        /// <see cref="DatevCallComponent.SelectContact(Guid, DatevContact)"/>
        ///
        /// <see cref="DatevCallComponent.HandleCallEvent(CallEvent)"/>
        /// </summary>
        /// <param name="datevCtiData"></param>
        private void PushCtiData(CallEvent callEvent, IDatevCtiData datevCtiData)
        {
            Guid callId = callEvent.Id;

            // The filters apply only before NewCall has been sent. After that every update goes
            // through, so DATEV sees the call progress and finish.
            if (!knownCalls.ContainsKey(callId) || !knownCalls[callId].Item2)
            {
                if (!Settings.Default.AutoSendToDatev)
                {
                    // Don't push to Datev
                    return;
                }

                // AdressatenId is set when FindContactData finds exactly one match, or through
                // SelectContact.
                if (Settings.Default.OnlyIdentifiedCalls && string.IsNullOrEmpty(datevCtiData.AdressatenId))
                {
                    // Don't push to Datev
                    return;
                }

                // For example, a ringing call (offered) waits until it is connected or finished,
                // and an unanswered call (absence) is never announced.
                if (Settings.Default.OnlyAnsweredCalls &&
                        !ENUM_CALLSTATE.eCSConnected.Equals(datevCtiData.CallState)
                        && !ENUM_CALLSTATE.eCSFinished.Equals(datevCtiData.CallState))
                {
                    // Don't push to Datev
                    return;
                }
            }

            // Phone system names and a null source are sent as empty addressee fields. The object
            // is the same one DatevCallDataComponent stored during HandleCallEvent, so the stored
            // entry is blanked too.
            if (datevCtiData.DataSource == null || datevCtiData.DataSource.Equals(DataSource.STARFACE_Contacts) || datevCtiData.DataSource.Equals(DataSource.STARFACE_Users))
            {
                datevCtiData.Adressatenname = string.Empty;
                datevCtiData.AdressatenId = string.Empty;
                datevCtiData.DataSource = string.Empty;
            }

            var datevNotification = GetDatevCtiNotification();
            // A redirect or transfer is always sent as an addressee change, and this branch does
            // not set the announced flag.
            if (CallState.REDIRECTED.Equals(callEvent.State) || CallState.TRANSFERED.Equals(callEvent.State))
            {
                datevNotification.CallAdressatChanged(datevCtiData);
                log.Info($"Pushed CallAdressatChanged event to DATEV: {datevCtiData}");
            }
            else if (knownCalls.ContainsKey(callId) && knownCalls[callId].Item2)
            {
                datevNotification.CallStateChanged(datevCtiData);
                log.Info($"Pushed CallStateChanged event to DATEV: {datevCtiData}");
            }
            else
            {
                datevNotification.NewCall(datevCtiData);
                log.Info($"Pushed NewCall event to DATEV: {datevCtiData}");
                // Marks the call as announced. The indexer needs callId in knownCalls, which
                // HandleCallEvent ensures by inserting first and SelectContact ensures by checking
                // ContainsKey.
                knownCalls[callId] = Tuple.Create(knownCalls[callId].Item1, true, knownCalls[callId].Item3);
            }
        }

        /// <summary>
        /// Gets the DATEV call control interface.
        /// </summary>
        /// <returns>The <see cref="IDatevCtiNotification"/>.</returns>
        private IDatevCtiNotification GetDatevCtiNotification()
        {
            // Class id that is looked up among running COM objects to find DATEV's notification
            // object.
            Guid datevClsId = new Guid("A299D197-E7C3-43E2-8ACC-C608FC2A7806");
            uint reserved = 0;
            object activeObject;

            // The returned status is not checked. The null check below is what detects a missing
            // object.
            OleComponent.GetActiveObject(ref datevClsId, ref reserved, out activeObject);

            IDatevCtiNotification datevNotification = activeObject as IDatevCtiNotification;

            // Null both when nothing is registered and when the object does not implement
            // IDatevCtiNotification.
            if (datevNotification == null)
            {
                throw new DatevException("DATEV COM object not found. Is DATEV loaded?");
            }

            return datevNotification;
        }

        /// <summary>
        /// After this, knownCalls is empty, so the next event of a call still in progress is
        /// treated as a new call.
        /// </summary>
        private void HandleDatevException()
        {
            errorHandler.Show(Error.DATEV_INACTIVE);
            starfaceService.Disconnect();
            Clear();
        }

        private string FormatPhonenumber(string phonenumber)
        {
            try
            {
                // Normalised with the line's country code so that it matches the number
                // UpdateCallData rebuilds from the stored entry, which lets stored contact data be
                // reused. An illegal number is passed through unchanged.
                return new Phonenumber(phonenumber, lineConfigComponent.CountryCode).ToFQTN();
            }
            catch (Phonenumber.IllegalPhonenumberException)
            {
                return phonenumber;
            }
        }
    }
}
