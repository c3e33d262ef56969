/*
 * Runs the client's service layer end to end through the shared kernel. Tests push messages into
 * the UCI event interfaces or call the control interfaces, then read what reached the Recorder or
 * what the proxy delivered. Call events are matched by call id with NextCall, because other calls
 * may leave records in between. The constructor clears the Recorder and reloads settings before
 * each test, and tests that change the line config, data folder or settings folders restore them
 * in finally blocks. The last two tests work on the per-user roaming config files on disk.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Datev.Cti.Buddylib;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.types;
using de.starface.integration.uci.java.v30.values;
using de.starface.integration.uci.v30.client;
using DatevClient.DatevSddModel;
using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Api.Model;
using DatevClient.Service.Bean;
using DatevClient.Service.Component;
using DatevClient.Service.Model;
using DatevClient.Service.Properties;
using DatevClient.Starface.Api;
using Datev.Sdd.Data.ClientPlugIn;
using Microsoft.Win32;
using Ninject;
using Xunit;
using static Datev.Tests.ClientKernel;
using CallState = DatevClient.Service.Api.Model.CallState;

namespace Datev.Tests
{
    /// <summary>The client's service layer (DatevClient.Service, DatevClient.Starface) through its kernel with the stand-ins.</summary>
    public class ClientServiceTest
    {
        /// <summary>
        /// Every test gets the same kernel, built once by ClientKernel.Get.
        /// </summary>
        private readonly IKernel kernel = Get();

        public ClientServiceTest()
        {
            // xUnit creates a new instance per test, so this runs before each one; Reload discards
            // unsaved setting changes made by earlier tests.
            Frontend.Clear();
            Settings.Default.Reload();
        }

        [Fact]
        public void ConnectStaysUnconnectedBehindRefusingLicence()
        {
            // An earlier test may have left the connection open, and Connected would then already
            // be true.
            kernel.Get<UciConnectionComponent>().Disconnect();
            Settings.Default.StarfaceHost = "127.0.0.1";
            Settings.Default.StarfaceLoginId = "user";
            Settings.Default.StarfacePassword = "secret";
            var starface = kernel.Get<IStarfaceService>();

            starface.Connect();

            Assert.False(starface.Connected());
            // The refusal is reported to the frontend as a warning, not thrown.
            Assert.Equal(Warning.LICENSE_SERVER_RESPONSE, Next(Frontend.Warnings));
        }

        [Fact]
        public void IncomingCallReachesHandlerWithMappedStatesAndStoredData()
        {
            // Contacts are fetched so that the caller's number can be matched to a contact.
            ConnectBehindLicence();
            kernel.Get<DatevSddComponent>().FetchContacts();
            var events = kernel.Get<UciCallEvents>();
            var id = Guid.NewGuid();

            // Each state is sent only after the previous event has arrived, so the three records
            // come in order.
            events.receiveCallState(IncomingCall(id.ToString(), UciCallState.RINGING, "00221 5550000"));
            var ringing = Frontend.NextCall(id);
            events.receiveCallState(IncomingCall(id.ToString(), UciCallState.CONNECTED, "00221 5550000"));
            var connected = Frontend.NextCall(id);
            events.receiveCallState(IncomingCall(id.ToString(), UciCallState.HANGUP, "00221 5550000"));
            var hangup = Frontend.NextCall(id);

            Assert.Equal(new[] { CallState.RINGING, CallState.CONNECTED, CallState.HANGUP }, new[] { ringing.State, connected.State, hangup.State });
            Assert.Equal(new[] { ENUM_CALLSTATE.eCSOffered, ENUM_CALLSTATE.eCSConnected, ENUM_CALLSTATE.eCSFinished },
                new[] { ringing.Data.CallState, connected.Data.CallState, hangup.Data.CallState });
            Assert.Equal(ENUM_DIRECTION.eDirIncoming, hangup.Data.Direction);
            // With prefix "0" and country code "49", the caller "00221 5550000" is expected in
            // CalledNumber as "+492215550000".
            Assert.Equal("+492215550000", hangup.Data.CalledNumber);

            // GetCallData fills this object from the call kept under its CallID; in the test data
            // "FA-2741" is the institution that lists this number.
            IDatevCtiData stored = new DatevCtiData { CallID = id.ToString() };
            ((IDatevCtiHistory)kernel.Get<DatevBuddyAdapterComponent>()).GetCallData(stored);
            Assert.Equal(ENUM_CALLSTATE.eCSFinished, stored.CallState);
            Assert.Equal("+492215550000", stored.CalledNumber);
            Assert.Equal("FA-2741", stored.AdressatenId);
        }

        [Fact]
        public void UnansweredRedirectedTransferredAndChangedIdCalls()
        {
            ConnectBehindLicence();
            var events = kernel.Get<UciCallEvents>();

            var missed = Guid.NewGuid();
            events.receiveCallState(IncomingCall(missed.ToString(), UciCallState.RINGING, "00301234567"));
            Frontend.NextCall(missed);
            events.receiveCallState(IncomingCall(missed.ToString(), UciCallState.HANGUP, "00301234567"));
            // RINGING followed directly by HANGUP, with no CONNECTED in between, is reported as
            // UNANSWERED and eCSAbsence.
            var unanswered = Frontend.NextCall(missed);
            Assert.Equal(CallState.UNANSWERED, unanswered.State);
            Assert.Equal(ENUM_CALLSTATE.eCSAbsence, unanswered.Data.CallState);

            var moved = Guid.NewGuid();
            // The first ring is dated 5 s back; the next ring, at "22" instead of "21", changes
            // the called side and is reported as REDIRECTED.
            events.receiveCallState(IncomingCall(moved.ToString(), UciCallState.RINGING, "00301234568", "21", 5));
            Frontend.NextCall(moved);
            events.receiveCallState(IncomingCall(moved.ToString(), UciCallState.RINGING, "00301234568", "22"));
            Assert.Equal(CallState.REDIRECTED, Frontend.NextCall(moved).State);
            events.receiveCallState(IncomingCall(moved.ToString(), UciCallState.CONNECTED, "00301234568", "22"));
            Assert.Equal(CallState.CONNECTED, Frontend.NextCall(moved).State);

            var transferred = Guid.NewGuid();
            events.receiveCallState(OutgoingCall(transferred.ToString(), UciCallState.RINGBACK, "00301234570"));
            Frontend.NextCall(transferred);
            events.receiveCallState(OutgoingCall(transferred.ToString(), UciCallState.CONNECTED, "00301234570"));
            Frontend.NextCall(transferred);
            // A second CONNECTED with a different called number is read as a transfer, and the
            // data takes the new number.
            events.receiveCallState(OutgoingCall(transferred.ToString(), UciCallState.CONNECTED, "00301234571"));
            var transfer = Frontend.NextCall(transferred);
            Assert.Equal(CallState.TRANSFERED, transfer.State);
            Assert.Equal("+49301234571", transfer.Data.CalledNumber);

            var newId = Guid.NewGuid();
            // After the id change, events sent under the new id are reported under the old id, and
            // the data keeps the old CallID.
            events.callChangesIdEvent(new CallIdChanges(moved.ToString(), newId.ToString()));
            events.receiveCallState(IncomingCall(newId.ToString(), UciCallState.HANGUP, "00301234568", "22"));
            events.receiveCallState(IncomingCall(newId.ToString(), UciCallState.HANGUP, "00301234568", "22"));
            var ended = Frontend.NextCall(moved);
            Assert.Equal(CallState.HANGUP, ended.State);
            Assert.Equal(moved.ToString(), ended.Data.CallID);
        }

        [Fact]
        public void IgnoreSettingsDropCalls()
        {
            var events = kernel.Get<UciCallEvents>();
            Guid[] ids = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

            // Each call is handled at once, under the setting made before it.
            InlineTasks.Run(() =>
            {
                // Each ignore flag is on only around its own call and is cleared before the next
                // one.
                Settings.Default.IgnoreIncomingCalls = true;
                events.receiveCallState(IncomingCall(ids[0].ToString(), UciCallState.RINGING, "00301234567"));
                Settings.Default.IgnoreIncomingCalls = false;
                Settings.Default.IgnoreOutgoingCalls = true;
                events.receiveCallState(OutgoingCall(ids[1].ToString(), UciCallState.RINGBACK, "00301234567"));
                Settings.Default.IgnoreOutgoingCalls = false;
                Settings.Default.IgnoreInternalCalls = true;
                // Caller "33" is dropped while IgnoreInternalCalls is set and is passed on again
                // once it is cleared, as ids[3] shows.
                events.receiveCallState(IncomingCall(ids[2].ToString(), UciCallState.RINGING, "33"));
                Settings.Default.IgnoreInternalCalls = false;
                events.receiveCallState(IncomingCall(ids[3].ToString(), UciCallState.RINGING, "33"));
            });

            // Enumerating the BlockingCollection reads its items without taking them, and the
            // filter leaves out records of any other call.
            Assert.Equal(new[] { ids[3] }, Frontend.Calls.Select(c => c.CallId).Where(ids.Contains));
        }

        [Fact]
        public void NumberWithOneContactIsIdentifiedAndSeveralAskForSelection()
        {
            ConnectBehindLicence();
            kernel.Get<DatevSddComponent>().FetchContacts();
            var events = kernel.Get<UciCallEvents>();

            var known = Guid.NewGuid();
            // This number belongs to one addressee only, so the event carries that contact
            // directly.
            events.receiveCallState(IncomingCall(known.ToString(), UciCallState.RINGING, "0089 123456"));
            var identified = Frontend.NextCall(known);
            Assert.Equal("4711", identified.Contact.Id);
            Assert.Equal("Anna Muster", identified.Data.Adressatenname);
            Assert.Equal(DataSource.DATEV_Addressees, identified.Data.DataSource);

            var shared = Guid.NewGuid();
            // Addressee "4712" and institution "FA-2741" share this number, so the call event has
            // no contact and is followed by a selection request listing both.
            events.receiveCallState(IncomingCall(shared.ToString(), UciCallState.RINGING, "0040 1111111"));
            Assert.Null(Frontend.NextCall(shared).Contact);
            var selection = Next(Frontend.Selections);
            Assert.Equal(shared, selection.Item1);
            Assert.Equal(new[] { "4712", "FA-2741" }, selection.Item3.Select(c => c.Id));

            // Choosing the second candidate sends a new call event that carries the chosen
            // contact.
            kernel.Get<IDatevCtiService>().SelectContact(shared, selection.Item3[1]);
            var selected = Frontend.NextCall(shared);
            Assert.Equal("FA-2741", selected.Contact.Id);
            Assert.Equal("Finanzamt Hamburg", selected.Data.Adressatenname);
        }

        /// <summary>
        /// Receives call messages straight from the proxy, outside the service layer, to show what
        /// was actually placed.
        /// </summary>
        private class RawCalls : UciCallEvents
        {
            public readonly System.Collections.Concurrent.BlockingCollection<Call> Calls = new System.Collections.Concurrent.BlockingCollection<Call>();
            /// <summary>
            /// Only call states are kept; the other two events are ignored.
            /// </summary>
            public void receiveCallState(Call call) { Calls.Add(call); }
            public void newMessageWaitingIndicationEvent(MessageWaitingIndicationInfo mwiInfo) { }
            public void callChangesIdEvent(CallIdChanges callIdChanges) { }
        }

        [Fact]
        public void DialPlacesCallWithLinePrefixKeepsAddresseeAndDropHangsUp()
        {
            ConnectBehindLicence();
            kernel.Get<DatevSddComponent>().FetchContacts();
            var raw = new RawCalls();
            kernel.Get<IStarfaceRemote>().GetUciProxy().subscribeEventsAsync(raw, typeof(UciCallEvents));
            var control = (IDatevCtiControl)kernel.Get<DatevBuddyAdapterComponent>();
            IDatevCtiData request = new DatevCtiData { CalledNumber = "089123456", AdressatenId = "4711", Adressatenname = "Anna M." };

            // Dial fills request.CallID, which the assertions below use to find the call.
            control.Dial(request);

            var placed = Next(raw.Calls);
            Assert.Equal(request.CallID, placed.getId());
            // The line prefix "0" set in ClientKernel.Get is put in front of the dialled
            // "089123456".
            Assert.Equal("0089123456", placed.getCalledNumber());
            Frontend.NextCall(Guid.Parse(request.CallID));
            IDatevCtiData stored = new DatevCtiData { CallID = request.CallID };
            ((IDatevCtiHistory)control).GetCallData(stored);
            Assert.Equal(ENUM_DIRECTION.eDirOutgoing, stored.Direction);
            Assert.Equal("4711", stored.AdressatenId);
            // The stored name is the one the request carried, while the contact data still holds a
            // different full name, as the next assertion shows.
            Assert.Equal("Anna M.", stored.Adressatenname);
            Assert.Equal("Anna Muster", kernel.Get<DatevSddComponent>().GetContactsForPhonenumber("089123456")[0].Name);

            control.Drop(new DatevCtiData { CallID = request.CallID });

            // Drop makes the proxy report HANGUP; like the unanswered call above, a call that
            // never connected ends as eCSAbsence.
            Assert.Equal(UciCallState.HANGUP, Next(raw.Calls).getState());
            Assert.Equal(ENUM_CALLSTATE.eCSAbsence, Frontend.NextCall(Guid.Parse(request.CallID)).Data.CallState);

            // DATEV may send the addressee id without a name.
            IDatevCtiData unnamed = new DatevCtiData { CalledNumber = "089123456", AdressatenId = "4711", Adressatenname = null };
            // With a null name, the addressee id must still be stored.
            control.Dial(unnamed);
            stored = new DatevCtiData { CallID = unnamed.CallID };
            ((IDatevCtiHistory)control).GetCallData(stored);
            Assert.Equal("4711", stored.AdressatenId);
        }

        [Fact]
        public void CallsArriveAgainAfterReconnectFromConnectionLoss()
        {
            ConnectBehindLicence();
            var connection = kernel.Get<UciConnectionComponent>();

            ((UciConnectionEvents)connection).receiveConnectionState(false);
            // The reconnect comes after a pause of 3 s.
            for (int i = 0; i < 100 && !connection.Connected(); i++)
                Thread.Sleep(100);

            // After the loss notice, the loop waits up to 100 × 100 ms = 10 s for Connected; a
            // dial made afterwards must still produce an outgoing call event.
            IDatevCtiData request = new DatevCtiData { CalledNumber = "089123456" };
            ((IDatevCtiControl)kernel.Get<DatevBuddyAdapterComponent>()).Dial(request);
            Assert.Equal(ENUM_DIRECTION.eDirOutgoing, Frontend.NextCall(Guid.Parse(request.CallID)).Data.Direction);
        }

        [Fact]
        public void DataServiceIsInstalledOnlyWithItsData()
        {
            var sdd = kernel.Get<DatevSddComponent>();
            // With the data folder variable cleared, the data service counts as not installed.
            Environment.SetEnvironmentVariable(Proxy.DATA_FOLDER_VARIABLE, null);
            try
            {
                Assert.False(sdd.IsDatevSddInstalled());
            }
            finally
            {
                // Reinstalled in finally so that later tests find the data even if the assertion
                // fails.
                SddData.Install();
            }
            Assert.True(sdd.IsDatevSddInstalled());
        }

        [Fact]
        public void EmptyCallNoteIsRejected()
        {
            // A note that has only a call id and no text is rejected with this exception.
            Assert.Throws<DatevEmptyJournalException>(() =>
                kernel.Get<IDatevCtiService>().AppendCallNote(new DatevCtiData { CallID = Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void AvailableUserClosesOpenCalls()
        {
            ConnectBehindLicence();
            var id = Guid.NewGuid();
            var redirected = Guid.NewGuid();
            var events = kernel.Get<UciCallEvents>();
            events.receiveCallState(IncomingCall(id.ToString(), UciCallState.RINGING, "00301234569"));
            Frontend.NextCall(id);
            // The second call is redirected, as in the earlier test, before the user state
            // changes.
            events.receiveCallState(IncomingCall(redirected.ToString(), UciCallState.RINGING, "00301234560", "21", 5));
            Frontend.NextCall(redirected);
            events.receiveCallState(IncomingCall(redirected.ToString(), UciCallState.RINGING, "00301234560", "22"));
            Assert.Equal(CallState.REDIRECTED, Frontend.NextCall(redirected).State);

            // A change to AVAILABLE closes both open calls as UNANSWERED, the redirected one
            // included.
            kernel.Get<UciUserStateEvents>().userStateChanged(new UserState(TelephonyState.AVAILABLE));

            var closed = new System.Collections.Generic.Dictionary<Guid, CallState>();
            // Reads until both ids have been seen and ignores other calls; the last state per id
            // wins, and Next throws if 5 s pass with nothing.
            while (closed.Count < 2)
            {
                var call = Next(Frontend.Calls);
                if (call.CallId == id || call.CallId == redirected) closed[call.CallId] = call.State;
            }
            Assert.Equal(CallState.UNANSWERED, closed[id]);
            Assert.Equal(CallState.UNANSWERED, closed[redirected]);
        }

        [Fact]
        public void LineConfigChangeUpdatesPrefixAndCountryCode()
        {
            ConnectBehindLicence();
            var line = kernel.Get<UciLineConfigComponent>();

            ((UciSystemEvents)line).receiveGlobalLineConfigChange(new GlobalLineConfiguration("9", "43"));

            try
            {
                // The new prefix "9" and code "43" replace the component's previous values.
                Assert.Equal("9", line.LinePrefix);
                Assert.Equal("43", line.CountryCode);
            }
            finally
            {
                // Fetches the line config again in finally, so later tests don't run with "9" and
                // "43".
                line.FetchGlobalLineConfig();
            }
        }

        [Fact]
        public void CallEventRemovesWholeLinePrefix()
        {
            // CallEvent is given "99" as the line prefix: the called number loses both digits and
            // becomes "0301234567", while the caller "21" is unchanged.
            var call = new CallEvent(OutgoingCall(Guid.NewGuid().ToString(), UciCallState.RINGBACK, "990301234567"), "99");

            Assert.Equal("0301234567", call.CalledNumber);
            Assert.Equal("21", call.CallerNumber);
        }

        [Fact]
        public void AutostartIsSetReadAndUnset()
        {
            // CreateSubKey creates the Run key if it is missing or opens it if it exists; the
            // handle is closed at once.
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run").Close();
            var autostart = kernel.Get<IAutostartService>();

            autostart.SetAutostartOnLogon();
            Assert.True(autostart.IsAutostartOnLogonSet());
            autostart.UnsetAutostartOnLogon();
            Assert.False(autostart.IsAutostartOnLogonSet());
        }

        /// <summary>
        /// Path of the current version's per-user roaming user.config.
        /// </summary>
        private static readonly string actualConfigFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;
        /// <summary>The folder of the version folders, each with its user.config.</summary>
        private static readonly string versionsFolder = Directory.GetParent(Path.GetDirectoryName(actualConfigFile)).FullName;

        [Fact]
        public void CheckConfigurationGoesOnWithoutSettingsFolder()
        {
            // Removes the settings of every version, so none exist to copy.
            if (Directory.Exists(versionsFolder)) Directory.Delete(versionsFolder, true);

            kernel.Get<IConfigurationService>().CheckConfiguration();

            // CheckConfiguration must return without creating a config file.
            Assert.False(File.Exists(actualConfigFile));
        }

        [Fact]
        public void CheckConfigurationCopiesSavedSettingsOfNewestFormerVersion()
        {
            // Starts with no version folders, then saves a host so that a real user.config exists.
            if (Directory.Exists(versionsFolder)) Directory.Delete(versionsFolder, true);
            Settings.Default.StarfaceHost = "pbx.example.org";
            Settings.Default.Save();
            // What Save wrote, among the roaming settings, becomes that of the former version 1.10.0.
            string saved = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "user.config", SearchOption.AllDirectories)
                .OrderBy(File.GetLastWriteTimeUtc).Last();
            // "1.10.0" is the newest of the three by version order, though "1.9.3" sorts last as
            // text; the other two files hold only their version text, so finding the host proves
            // 1.10.0 was copied.
            foreach (var version in new[] { "1.2.0", "1.10.0", "1.9.3" })
                Directory.CreateDirectory(Path.Combine(versionsFolder, version));
            File.Move(saved, Path.Combine(versionsFolder, "1.10.0", "user.config"));
            File.WriteAllText(Path.Combine(versionsFolder, "1.2.0", "user.config"), "1.2.0");
            File.WriteAllText(Path.Combine(versionsFolder, "1.9.3", "user.config"), "1.9.3");
            try
            {
                kernel.Get<IConfigurationService>().CheckConfiguration();

                Assert.Contains("pbx.example.org", File.ReadAllText(actualConfigFile));
            }
            finally
            {
                // Removed in finally so that later tests start without these folders.
                Directory.Delete(versionsFolder, true);
            }
        }
    }
}
