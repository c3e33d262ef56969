/*
 * Tracks the calls reported by the STARFACE UCI connection and turns their raw state changes into
 * call events for the DATEV side. receiveCallState filters each incoming call and compares it with
 * the last event stored for the same UCI id. It then rewrites the state where needed (REDIRECTED,
 * TRANSFERED, UNANSWERED), carries timestamps over and hands the result to datevCallComponent on a
 * background task. callChangesIdEvent re-keys the register when the phone system assigns a new id,
 * and final events are removed one second later. All register access goes through lockObj, while
 * PlaceCall and HangupCall send requests through the proxy obtained from starfaceRemote.
 */
using static DatevClient.DatevSddModel.Phonenumber;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Api.Model;
using DatevClient.Starface.Api;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using de.starface.integration.uci.java.v30.exceptions;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.messages.requests;
using de.starface.integration.uci.java.v30.types;
using de.starface.integration.uci.java.v30.values;
using de.starface.integration.uci.v30.client;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// Receives UCI call callbacks through UciCallEvents; ClearCallStates is driven by the
    /// connection component and HandleTelephonyState by the user-state component.
    /// </summary>
    internal class UciCallComponent : UciCallEvents
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Register of the newest CallEvent per current UCI id; an entry lives from its first
        /// accepted event until one second after a HANGUP or UNANSWERED event.
        /// </summary>
        private readonly Dictionary<Guid, CallEvent> callEvents = new Dictionary<Guid, CallEvent>();
        /// <summary>
        /// UCI ids that just replaced an older id; the first HANGUP reported for such an id is
        /// dropped and the id is removed again.
        /// </summary>
        private readonly HashSet<Guid> ignoreNextHangup = new HashSet<Guid>();
        /// <summary>
        /// Guards callEvents and ignoreNextHangup against concurrent UCI callbacks, the delayed
        /// deregistration and the public methods.
        /// </summary>
        private readonly object lockObj = new object();

        [Inject]
        public IStarfaceRemote starfaceRemote { private get; set; }

        [Inject]
        public DatevCallComponent datevCallComponent { private get; set; }

        [Inject]
        public UciLineConfigComponent uciLineConfigComponent { private get; set; }

        public void receiveCallState(Call call)
        {
            // Calls without a usable called number, unidentified incoming calls and states this
            // component does not model are dropped before any state is touched.
            if (IsFilterNeeded(call)) return;

            lock (lockObj)
            {
                CallEvent newEvent = new CallEvent(call, uciLineConfigComponent.LinePrefix);

                // Only one HANGUP per id change is swallowed; the next one for the same id is
                // processed normally.
                if (CallState.HANGUP.Equals(newEvent.State) && ignoreNextHangup.Contains(newEvent.UciId))
                {
                    ignoreNextHangup.Remove(newEvent.UciId);
                    return;
                }

                if (callEvents.TryGetValue(newEvent.UciId, out var lastEvent))
                {
                    // Id keeps the value from the call's first event, so it survives id changes
                    // while UciId follows the current UCI id.
                    newEvent.Id = lastEvent.Id;

                    // Repeats are dropped: an unchanged event, an event whose two numbers both
                    // equal the last called number, a call to the same number, and CONNECTED right
                    // after an event marked IsStateOutgoing.
                    if (lastEvent.Equals(newEvent)) return;
                    if (lastEvent.CalledNumber.Equals(newEvent.CallerNumber) && lastEvent.CalledNumber.Equals(newEvent.CalledNumber)) return;
                    if (newEvent.CallerNumber.Equals(newEvent.CalledNumber)) return;
                    if (CallState.CONNECTED.Equals(newEvent.State) && lastEvent.IsStateOutgoing) return;
                }
                else
                {
                    // A new call keeps its first UCI id as Id.
                    newEvent.Id = newEvent.UciId;

                    // HANGUP or UNANSWERED for a call that was never registered has nothing to
                    // close and is dropped.
                    switch (newEvent.State)
                    {
                        case CallState.HANGUP:
                        case CallState.UNANSWERED:
                            return;
                    }
                    log.Debug(String.Format("Register call {0} before {1}", newEvent.UciId, newEvent.State));
                }

                if (lastEvent != null)
                {
                    // Once a call has reached a final state, later events for it are ignored until
                    // ScheduleDeregisterCall removes the entry.
                    switch (lastEvent.State)
                    {
                        case CallState.HANGUP:
                        case CallState.UNANSWERED:
                            return;
                    }

                    // Callee side: a second RINGING means the call moved to another target, a
                    // second CONNECTED means it was transferred, and HANGUP while still ringing
                    // means nobody answered. Example: RINGING followed by RINGING on the same id
                    // is passed on as REDIRECTED.
                    if (!newEvent.IsCaller)
                    {
                        switch (newEvent.State)
                        {
                            case CallState.RINGING:
                                if (CallState.RINGING.Equals(lastEvent.State) || CallState.REDIRECTED.Equals(lastEvent.State))
                                {
                                    newEvent.State = CallState.REDIRECTED;
                                }
                                break;
                            case CallState.CONNECTED:
                                if (CallState.CONNECTED.Equals(lastEvent.State))
                                {
                                    newEvent.State = CallState.TRANSFERED;
                                }
                                break;
                            case CallState.HANGUP:
                                if (CallState.RINGING.Equals(lastEvent.State))
                                {
                                    newEvent.State = CallState.UNANSWERED;
                                    // getDuration is added to StartTime as milliseconds; a
                                    // duration of 20000 gives an EndTime 20 seconds after
                                    // StartTime, converted to local time.
                                    newEvent.EndTime = newEvent.StartTime.AddMilliseconds(call.getDuration()).ToLocalTime();
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Caller side: HANGUP after RINGING or RINGBACK also counts as unanswered,
                        // and there is no REDIRECTED rewrite.
                        switch (newEvent.State)
                        {
                            case CallState.CONNECTED:
                                if (CallState.CONNECTED.Equals(lastEvent.State))
                                {
                                    newEvent.State = CallState.TRANSFERED;
                                }
                                break;
                            case CallState.HANGUP:
                                switch (lastEvent.State)
                                {
                                    case CallState.RINGING:
                                    case CallState.RINGBACK:
                                        newEvent.State = CallState.UNANSWERED;
                                        newEvent.EndTime = newEvent.StartTime.AddMilliseconds(call.getDuration()).ToLocalTime();
                                        break;
                                }
                                break;
                        }
                    }

                    // Later states keep the time the call first rang; final states also keep the
                    // answer time, so a final event carries both times from the register.
                    switch (newEvent.State)
                    {
                        case CallState.CONNECTED:
                        case CallState.TRANSFERED:
                        case CallState.REDIRECTED:
                            newEvent.LocalStartTime = lastEvent.LocalStartTime;
                            break;
                        case CallState.HANGUP:
                        case CallState.UNANSWERED:
                            newEvent.LocalStartTime = lastEvent.LocalStartTime;
                            newEvent.LocalConnectTime = lastEvent.LocalConnectTime;
                            break;
                    }
                }

                // RINGING and RINGBACK start the local call clock, CONNECTED and TRANSFERED set a
                // fresh answer time, and final states schedule removal from the register.
                switch (newEvent.State)
                {
                    case CallState.RINGING:
                    case CallState.RINGBACK:
                        newEvent.LocalStartTime = DateTime.Now.ToLocalTime();
                        break;
                    case CallState.CONNECTED:
                    case CallState.TRANSFERED:
                        newEvent.LocalConnectTime = DateTime.Now.ToLocalTime();
                        break;
                    case CallState.HANGUP:
                    case CallState.UNANSWERED:
                        ScheduleDeregisterCall(newEvent);
                        break;
                }

                // Checked again because the state rewrites and time copies above may make the new
                // event equal to the last one.
                if (lastEvent != null && lastEvent.Equals(newEvent)) return;

                callEvents[newEvent.UciId] = newEvent;

                log.Debug(newEvent.ToString());
                // DATEV processing runs on a thread-pool task started while the lock is held; this
                // callback does not wait for it.
                new Task(() => { datevCallComponent.HandleCallEvent(newEvent); }).Start();
            }
        }

        public void newMessageWaitingIndicationEvent(MessageWaitingIndicationInfo mwiInfo)
        {
            log.Debug("MWI: " + mwiInfo.ToString());
        }

        public void callChangesIdEvent(CallIdChanges callIdChanges)
        {
            lock (lockObj)
            {
                // Ids arrive as strings and a malformed one makes Guid.Parse throw; id changes for
                // calls not in the register are ignored.
                Guid oldId = Guid.Parse(callIdChanges.getOldId());

                if (!callEvents.TryGetValue(oldId, out var call)) return;

                log.Debug(String.Format("CallIdChangesEvent(oldId={0}, newId={1})", callIdChanges.getOldId(), callIdChanges.getNewId()));
                Guid newId = Guid.Parse(callIdChanges.getNewId());
                // The same CallEvent object is moved to the new key, so its Id still names the
                // original call for HangupCall.
                call.UciId = newId;
                callEvents.Remove(oldId);
                callEvents[newId] = call;
                ignoreNextHangup.Add(newId);
            }
        }

        /// <summary>
        /// Clears all current call states.
        /// This method is used when the connection to the UCI is lost and therefore all current call states are not correct anymore.
        /// </summary>
        public void ClearCallStates()
        {
            lock (lockObj)
            {
                callEvents.Clear();
                log.Info("Call register cleared.");
            }
        }

        /// <summary>
        /// Called when the user is idle again: every open call is closed locally, ringing and
        /// redirected ones as UNANSWERED and active ones as HANGUP, and an event is raised for each.
        /// </summary>
        public void HandleTelephonyState(TelephonyState telephonyState)
        {
            lock (lockObj)
            {
                // Iterates over a copy so the loop can write back into callEvents while iterating.
                foreach (CallEvent lastEvent in callEvents.Values.ToList())
                {
                    // Example: a RINGING entry becomes UNANSWERED and a CONNECTED one becomes
                    // HANGUP; entries that are already final are skipped, so no second final event
                    // is raised.
                    switch (lastEvent.State)
                    {
                        case CallState.RINGING:
                        case CallState.RINGBACK:
                        case CallState.REDIRECTED:
                            lastEvent.State = CallState.UNANSWERED;
                            break;
                        case CallState.CONNECTED:
                        case CallState.TRANSFERED:
                            lastEvent.State = CallState.HANGUP;
                            break;
                        case CallState.HANGUP:
                        case CallState.UNANSWERED:
                            continue;
                    }
                    callEvents[lastEvent.UciId] = lastEvent;
                    // Each closed call is removed from the register one second later, like a final
                    // event from receiveCallState.
                    ScheduleDeregisterCall(lastEvent);

                    log.Debug(String.Format("Throw event from TelephonyState {0}:{1}", telephonyState.ToString(), lastEvent));
                    // Each iteration captures its own lastEvent, so every task receives the event
                    // of its own call.
                    new Task(() => { datevCallComponent.HandleCallEvent(lastEvent); }).Start();
                }
            }
        }

        private async void ScheduleDeregisterCall(CallEvent finalEvent)
        {
            // The delay keeps the final event in the register, so late events for the same id hit
            // the final-state check in receiveCallState and are dropped.
            await Task.Delay(1000);

            lock (lockObj)
            {
                // Removed under the UciId the event holds when the delay ends.
                callEvents.Remove(finalEvent.UciId);
                log.Debug(String.Format("Deregistered call {0} after {1}", finalEvent.UciId, finalEvent.State));
            }
        }

        private bool IsFilterNeeded(Call call)
        {
            // Empty called numbers and those starting with '*' are filtered.
            if (String.IsNullOrEmpty(call.getCalledNumber()) || call.getCalledNumber().StartsWith("*"))
                return true;
            
            // An incoming call without a caller number is filtered unless the caller name is
            // exactly "anonymous", so withheld numbers still pass.
            if
            (
                !bool.Parse(call.isCaller().ToString())
                &&
                String.IsNullOrEmpty(call.getCallerNumber())
                &&
                !call.getCallerName().Equals("anonymous")
            )
                return true;

            // States are compared by name: OUTGOING, RINGING, RINGBACK, CONNECTED and HANGUP pass,
            // the other listed states are filtered, and any state not listed also passes.
            switch (call.getState().ToString())
            {
                case "OUTGOING":
                case "RINGING":
                case "RINGBACK":
                case "CONNECTED":
                case "HANGUP":
                    break;
                case "INCOMING":
                case "PARKED":
                case "CONFERENCE_ACTIVE":
                case "LOGIN_LOGOUT":
                case "MUSICONHOLD_TEST":
                case "VOICEMAIL_LINKED":
                case "VOICEMAIL_MAIN":
                case "CONSULT":
                case "CONFERENCE_CONSULT":
                case "CONFERENCE_INACTIVE":
                case "CCBS":
                    return true;
            }
            return false;
        }

        public string PlaceCall(string destinationNumber)
        {
            try
            {
                string placeCallPhoneNumber = destinationNumber;

                // The line prefix is added only to numbers longer than four characters. Example:
                // prefix "0" turns "0301234" into "00301234", while "1234" stays "1234".
                if (destinationNumber.Length > 4 && !String.IsNullOrWhiteSpace(uciLineConfigComponent.LinePrefix))
                {
                    placeCallPhoneNumber = String.Format("{0}{1}", uciLineConfigComponent.LinePrefix, destinationNumber);
                }

                UciProxy proxy = starfaceRemote.GetUciProxy();
                // The call is placed from the user's primary phone. The returned id is parsed only
                // to check that it is a GUID, and a non-GUID answer reaches the FormatException
                // handler and gives null.
                string primaryPhoneId = ((UciPhoneRequests)proxy.getRequests(typeof(UciPhoneRequests))).getPrimaryPhoneId();
                string callId = ((UciCallRequests)proxy.getRequests(typeof(UciCallRequests))).placeCallWithPhone(placeCallPhoneNumber, primaryPhoneId, null);
                Guid.Parse(callId);
                log.Info(String.Format("Successfully initiated call to \"{0}\".", destinationNumber));
                return callId;
            }
            catch (FormatException)
            {
                log.Warn(String.Format("Call to \"{0}\" could not be initiated.", destinationNumber));
                return null;
            }
            catch (IllegalPhonenumberException)
            {
                // A rejected number also gives null; other exceptions are not caught here.
                log.Warn(String.Format("Could not place call. \"{0}\" is not a phone number.", destinationNumber));
                return null;
            }
        }

        /// <summary>
        /// Accepts either the id returned by PlaceCall or the current UCI id, and returns true once
        /// the hangup request has been sent.
        /// </summary>
        public bool HangupCall(string callId)
        {
            try
            {
                Guid uciId = Guid.Parse(callId); // parse callId to a UCI id and check it
                UciCallRequests uciCallRequests = (UciCallRequests)starfaceRemote.GetUciProxy().getRequests(typeof(UciCallRequests));
                string hangupId = null;

                // The register is read under lockObj; the request to the phone system is made
                // after it is released.
                lock (lockObj)
                {
                    if (callEvents.ContainsKey(uciId))
                    {
                        hangupId = callId;
                    }
                    else
                    {
                        // After an id change the register holds the call under its new UCI id,
                        // found by the Id that stays the same.
                        foreach (CallEvent lastEvent in callEvents.Values)
                        {
                            if (lastEvent.Id.Equals(uciId))
                            {
                                hangupId = lastEvent.UciId.ToString();
                                break;
                            }
                        }
                    }
                }

                // A call not found in the register gives false without contacting the phone
                // system.
                if (hangupId == null) return false;
                uciCallRequests.hangupCall(hangupId);
                return true;
            }
            catch (Exception)
            {
                // A malformed id and any failure of the hangup request also give false.
                return false;
            }
        }
    }
}
