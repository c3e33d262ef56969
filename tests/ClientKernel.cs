/*
 * Builds the client's dependency-injection kernel once for the whole test process and binds every
 * frontend handler interface to one shared Recorder, so tests can drive the service layer and then
 * read what it reported. Get prepares the data folder and line settings before the kernel is
 * created. ConnectBehindLicence subscribes and connects without the licence check, and
 * IncomingCall and OutgoingCall build the Call messages that tests feed into the event interfaces.
 * Recorder queues each call event, selection request and warning in blocking collections, and Next
 * or NextCall waits up to 5 s for the next one. Kernel and Recorder are static, so their state
 * carries from test to test unless it is cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Datev.Cti.Buddylib;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.types;
using de.starface.integration.uci.java.v30.values;
using DatevClient.DatevSddModel;
using DatevClient.Service;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Model;
using DatevClient.Service.Component;
using Ninject;
using CallState = DatevClient.Service.Api.Model.CallState;

namespace Datev.Tests
{
    /// <summary>
    /// The client's kernel as the client builds it, with the frontend's handler interfaces bound to
    /// a recorder, since the WPF frontend does not run here.
    /// </summary>
    public static class ClientKernel
    {
        /// <summary>
        /// One instance serves all tests, so whatever one test leaves queued is seen by the next
        /// unless Clear runs first.
        /// </summary>
        public static readonly Recorder Frontend = new Recorder();
        private static IKernel kernel;

        public static IKernel Get()
        {
            // Only the first call builds the kernel; later calls return the same one, so bindings
            // and component state persist across tests.
            if (kernel == null)
            {
                SddData.Install();
                // Both variables are set before the kernel exists; tests expect a line prefix of
                // "0" and country code "49", so a dial of "089123456" leaves as "0089123456".
                Environment.SetEnvironmentVariable("UCI_LINE_PREFIX", "0");
                Environment.SetEnvironmentVariable("UCI_COUNTRY_CODE", "49");
                kernel = Ninjector.GetKernel();
                // Each handler interface resolves to the same Recorder instance, so every frontend
                // call lands in its collections.
                kernel.Bind<ICallEventHandler>().ToConstant(Frontend);
                kernel.Bind<ISelectionNeededEventHandler>().ToConstant(Frontend);
                kernel.Bind<IWarningHandler>().ToConstant(Frontend);
                kernel.Bind<IErrorHandler>().ToConstant(Frontend);
                kernel.Bind<IApplicationEventHandler>().ToConstant(Frontend);
                kernel.Bind<IConnectionStatusEventHandler>().ToConstant(Frontend);
            }
            return kernel;
        }

        /// <summary>What StarfaceService.Connect does once the licence check has passed.</summary>
        public static void ConnectBehindLicence()
        {
            var connection = Get().Get<UciConnectionComponent>();
            // Returns early once connected, so tests can call this repeatedly without subscribing
            // twice.
            if (connection.Connected()) return;
            // The three event subscriptions are registered before Connect is called.
            connection.Subscribe(typeof(UciCallEvents));
            connection.Subscribe(typeof(UciUserStateEvents));
            connection.Subscribe(typeof(UciSystemEvents));
            connection.Connect("127.0.0.1", "user", "secret");
        }

        /// <summary>The next item, or a TimeoutException after 5 s.</summary>
        public static T Next<T>(BlockingCollection<T> items)
        {
            // Waits up to 5000 ms; unlike NextCall, it keeps every item whatever call it belongs
            // to.
            if (items.TryTake(out T item, 5000)) return item;
            throw new TimeoutException("Nothing arrived.");
        }

        private static long Millis(DateTime time)
        {
            // Gives milliseconds since the Unix epoch after converting to UTC; a time one second
            // past the epoch gives 1000.
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static Call IncomingCall(string id, UciCallState state, string callerNumber, string calledNumber = "21", int secondsAgo = 0)
        {
            // secondsAgo moves the call's start into the past, and the same Date fills both time
            // arguments.
            var start = new Date(Millis(DateTime.Now.AddSeconds(-secondsAgo)));
            // Incoming form: the third argument is false, the given number is the caller, and "Me"
            // names the called side.
            return new Call(id, state, false, callerNumber, "", calledNumber, "Me", start, start, 1000);
        }

        public static Call OutgoingCall(string id, UciCallState state, string calledNumber)
        {
            // Outgoing form: the third argument is true, "21" is the caller, and both times are
            // set to now.
            return new Call(id, state, true, "21", "Me", calledNumber, "", new Date(Millis(DateTime.Now)), new Date(Millis(DateTime.Now)), 1000);
        }
    }

    /// <summary>
    /// Holds one HandleCallEvent call as the Recorder received it.
    /// </summary>
    public class CallRecord
    {
        public Guid CallId;
        public IDatevCtiData Data;
        public CallState State;
        public DatevContact Contact;
    }

    /// <summary>Records what the service layer hands to the frontend.</summary>
    public class Recorder : ICallEventHandler, ISelectionNeededEventHandler, IWarningHandler, IErrorHandler,
        IApplicationEventHandler, IConnectionStatusEventHandler
    {
        /// <summary>
        /// Unbounded, so Add never blocks the thread that reports.
        /// </summary>
        public readonly BlockingCollection<CallRecord> Calls = new BlockingCollection<CallRecord>();
        public readonly BlockingCollection<Tuple<Guid, string, List<DatevContact>>> Selections = new BlockingCollection<Tuple<Guid, string, List<DatevContact>>>();
        public readonly BlockingCollection<Warning> Warnings = new BlockingCollection<Warning>();

        /// <summary>
        /// Takes records in arrival order and drops those of other calls, which are then lost to
        /// later waits; the 5 s wait restarts with each record taken and ends only when nothing
        /// arrives for that long.
        /// </summary>
        public CallRecord NextCall(Guid callId)
        {
            CallRecord record;
            while (Calls.TryTake(out record, 5000))
            {
                if (record.CallId == callId) return record;
            }
            throw new TimeoutException($"No call event for {callId}.");
        }

        public void Clear()
        {
            // TryTake without a timeout drains only what is already queued and never waits.
            while (Calls.TryTake(out _)) { }
            while (Selections.TryTake(out _)) { }
            while (Warnings.TryTake(out _)) { }
        }

        public void HandleCallEvent(Guid callId, IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact foundContact)
        {
            Calls.Add(new CallRecord { CallId = callId, Data = datevCtiData, State = callEvent.State, Contact = foundContact });
        }

        public void HandleSelectionNeededEvent(Guid callId, string number, List<DatevContact> contacts)
        {
            Selections.Add(Tuple.Create(callId, number, contacts));
        }

        /// <summary>
        /// Every overload records only the warning and drops the extra values.
        /// </summary>
        public void ShowWarning(Warning warning) { Warnings.Add(warning); }
        public void ShowWarning(Warning warning, string value) { Warnings.Add(warning); }
        public void ShowWarning(Warning warning, string value, long number) { Warnings.Add(warning); }
        public void ShowWarning(Warning warning, string value1, string value2) { Warnings.Add(warning); }
        public void ShowWarning(Warning warning, long number1, long number2) { Warnings.Add(warning); }

        public void SetCallWindowOpened(Guid callId) { }
        public void OpenCallWindow(IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact contact) { }
        public void CloseCallWindow(Guid callId) { }
        public void OpenSelectionWindow(Guid callId) { }
        public void MoveSelectionWindow(Guid callId) { }
        public void CloseCall(Guid callId) { }
        public void CloseSelectionWindow(Guid callId) { }
        /// <summary>
        /// Fixed answers: every call is selectable, and no call is reported as needing or having
        /// had a selection.
        /// </summary>
        public bool IsSelectable(Guid callId) { return true; }
        public bool IsSelectionNeeded(Guid callId) { return false; }
        public bool WasSelected(Guid callId) { return false; }
        public void SetWasSelected(Guid callId) { }
        public void Show(Error error) { }
        public void ShowAndExit(Error error, int exitCode) { }
        public void ApplicationStartup() { }
        public void ApplicationRunning() { }
        public void ApplicationInit() { }
        public void ApplicationShutdown() { }
        public void HandleConnect() { }
        public void HandleDisconnect() { }
    }
}
