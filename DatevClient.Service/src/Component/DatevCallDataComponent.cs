using Datev.Cti.Buddylib;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.DatevSddModel;
using DatevClient.Service.Bean;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// A component handling all operations with call data objects.
    /// </summary>
    /// <see cref="IDatevCtiData"/>
    internal class DatevCallDataComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Map of known active calls and call states.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<IDatevCtiData, DatevContact>> knownCalls = new Dictionary<Guid, Tuple<IDatevCtiData, DatevContact>>();

        /// <summary>
        /// Lock object for synchronizing access to <see cref="knownCalls"/>.
        /// </summary>
        private readonly ReaderWriterLockSlim knownCallsLock = new ReaderWriterLockSlim();

        [Inject]
        public DatevSddComponent sddComponent { private get; set; }
        [Inject]
        public ISelectionNeededEventHandler selectionNeededEventHandler { private get; set; }
        [Inject]
        public UciLineConfigComponent lineConfigComponent { private get; set; }

        /// <summary>
        /// <para>
        /// Updates the data of the call identified by the provided call id.
        /// </para>
        /// <para>
        /// This method tries to identify clients immediately.
        /// </para>
        ///
        /// <see cref="IDatevCtiData"/>
        ///
        /// <see cref="CallEventConsumer.OnMessage"/>
        ///
        /// <see cref="DatevCallComponent.HandleCallEvent(Api.Model.CallEvent)"/>
        /// </summary>
        /// <param name="callId">The call id.</param>
        /// <param name="callData">The call data.</param>
        /// <param name="foundContact">The identified DATEV contact.</param>
        /// <returns><code>true</code> if call data has changed, otherwise <code>false</code>.</returns>
        public bool UpdateCallData(Guid callId, ref IDatevCtiData callData, out DatevContact foundContact)
        {
            return UpdateCallData(callId, ref callData, out foundContact, false);
        }

        /// <inheritdoc cref="UpdateCallData(Guid, ref IDatevCtiData, out DatevContact)"/>
        /// <param name="dialed"><code>true</code> if call is dialed, otherwise <code>false</code>.</param>
        private bool UpdateCallData(Guid callId, ref IDatevCtiData callData, out DatevContact foundContact,
            bool dialed)
        {
            // A write lock is taken even on the lookup path, because FindContactData may change
            // callData and the map is updated afterwards.
            knownCallsLock.EnterWriteLock();
            try
            {
                foundContact = null;
                if (!knownCalls.ContainsKey(callId))
                {
                    // The first event for a call always counts as a change and always runs a
                    // contact lookup.
                    FindContactData(callId, callData, out foundContact, dialed);
                    knownCalls[callId] = Tuple.Create(callData, foundContact);

                    return true;
                }

                IDatevCtiData oldCallData = knownCalls[callId].Item1;

                // Sync ID
                callData.SyncID = oldCallData.SyncID;

                callData.Direction = oldCallData.Direction;

                string seenNumber;
                try
                {
                    // The stored number is normalised the same way as incoming numbers so both can
                    // be compared, for example a local number and its international form.
                    seenNumber = new Phonenumber(oldCallData.CalledNumber, lineConfigComponent.CountryCode).ToFQTN();
                }
                catch (Phonenumber.IllegalPhonenumberException)
                {
                    seenNumber = oldCallData.CalledNumber;
                }

                // The earlier identification is reused only if the number is unchanged and it came
                // from a DATEV source. Phone system names are looked up again every time.
                if (!string.IsNullOrEmpty(callData.CalledNumber) && callData.CalledNumber.Equals(seenNumber)
                    && !DataSource.STARFACE_Users.Equals(oldCallData.DataSource)
                    && !DataSource.STARFACE_Contacts.Equals(oldCallData.DataSource))
                {
                    // Seen as well, just reuse data.
                    callData.AdressatenId = oldCallData.AdressatenId;
                    callData.Adressatenname = oldCallData.Adressatenname;
                    callData.CalledNumber = oldCallData.CalledNumber;
                    callData.DataSource = oldCallData.DataSource;
                }
                else
                {
                    FindContactData(callId, callData, out foundContact, dialed);
                }

                if (foundContact == null)
                {
                    // If no new match is found, the earlier contact is kept, so a lookup that
                    // finds no contact or several contacts does not clear it.
                    foundContact = knownCalls[callId].Item2;
                }

                knownCalls[callId] = Tuple.Create(callData, foundContact);

                // The value compared depends on how the data type defines Equals. With reference
                // equality, this is true whenever a new object is passed in.
                return !oldCallData.Equals(callData);
            }
            finally
            {
                knownCallsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// <para>
        /// Sets the DATEV contact to transfer to Datev for the call identified by the provided call id.
        /// </para>
        /// <para>
        /// This allows the user to chose a different DATEV contact for the current call.
        /// </para>
        ///
        /// <see cref="DatevCallComponent.SelectContact(Guid, DatevContact)"/>
        /// </summary>
        /// <param name="callId">The call id.</param>
        /// <param name="contact">The DATEV contact.</param>
        /// <returns>The new call data entry.</returns>
        public IDatevCtiData SelectContact(Guid callId, DatevContact contact)
        {
            knownCallsLock.EnterWriteLock();
            try
            {
                if (!knownCalls.ContainsKey(callId))
                {
                    return null;
                }

                IDatevCtiData callEntry = knownCalls[callId].Item1;
                // Changes the stored object itself, so the returned entry and the map share the
                // same instance.
                callEntry.AdressatenId = contact.Id;
                callEntry.Adressatenname = contact.Name;
                callEntry.DataSource = contact.DataSource;

                knownCalls[callId] = Tuple.Create(callEntry, contact);

                log.Info($"Selected contact {contact} for call {callId}.");

                return callEntry;
            }
            finally
            {
                knownCallsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes the call identified by the provided call id.
        /// </summary>
        /// <param name="callId">The call id.</param>
        public void CloseCall(Guid callId)
        {
            knownCallsLock.EnterWriteLock();
            try
            {
                knownCalls.Remove(callId);
            }
            finally
            {
                knownCallsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gets the given call event data which is incomplete data. Fills up data with known infos.
        /// </summary>
        /// <param name="callData">the call data</param>
        public void GetCallData(ref IDatevCtiData callData)
        {
            knownCallsLock.EnterReadLock();
            try
            {
                // Throws FormatException if DATEV sends a call id that is not a Guid.
                Guid callId = Guid.Parse(callData.CallID);
                if (knownCalls.ContainsKey(callId))
                {
                    IDatevCtiData datevCtiData = knownCalls[callId].Item1;

                    callData.SyncID = datevCtiData.SyncID;
                    callData.Direction = datevCtiData.Direction;
                    callData.Begin = datevCtiData.Begin;
                    callData.End = datevCtiData.End;
                    callData.CallState = datevCtiData.CallState;
                    callData.Adressatenname = datevCtiData.Adressatenname;
                    callData.AdressatenId = datevCtiData.AdressatenId;
                    callData.DataSource = datevCtiData.DataSource;
                    callData.CalledNumber = datevCtiData.CalledNumber;
                    callData.Note = datevCtiData.Note;
                }
            }
            finally
            {
                knownCallsLock.ExitReadLock();
            }
        }


        /// <summary>
        /// Inserts the call to the datev database for the given call data.
        /// </summary>
        /// <param name="callIdStr">the call id.</param>
        /// <param name="callData">the call data entry</param>
        /// <returns><code>true</code> if call data has changed, otherwise <code>false</code>.</returns>
        public bool InsertCallData(string callIdStr, ref IDatevCtiData callData)
        {
            Guid callId = Guid.Parse(callIdStr);

            // The dialed flag makes FindContactData match the contact id given by DATEV instead of
            // searching by number only.
            return UpdateCallData(callId, ref callData, out DatevContact _, true);
        }

        /// <summary>
        /// Clears all known call data.
        /// </summary>
        public void ClearCallData()
        {
            knownCallsLock.EnterWriteLock();
            try
            {
                knownCalls.Clear();
            }
            finally
            {
                knownCallsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// <para>
        /// Tries to identify the DATEV contact.
        /// </para>
        /// <para>
        /// Sets the identified DATEV contact to the provided call data if identification is successful.
        /// </para>
        ///
        /// <see cref="IDatevCtiData"/>
        ///
        /// <see cref="DatevSddComponent.GetContactsForPhonenumber(string)"/>
        /// </summary>
        /// <param name="callData">The call data.</param>
        /// <param name="dialed"><code>true</code> if call is dialed, otherwise <code>false</code>.</param>
        /// <param name="foundContact">The DATEV contact.</param>
        private void FindContactData(Guid callId, IDatevCtiData callData, out DatevContact foundContact, bool dialed)
        {
            foundContact = null;
            List<DatevContact> foundContacts = null;
            if (dialed)
            {
                foundContacts = sddComponent.GetContactsForPhonenumber(callData.CalledNumber);

                // Without a given addressee id, a dialed call is stored without a contact and no
                // selection dialog opens.
                if (!"".Equals(callData.AdressatenId))
                {
                    foreach (DatevContact contact in foundContacts)
                    {
                        if (callData.AdressatenId != null && callData.AdressatenId.Equals(contact.Id))
                        {
                            if (contact is Addressee addressee)
                            {
                                // Addressee results are copied with the id and name given by
                                // DATEV, while their phone numbers, type, address and email are
                                // kept.
                                foundContact = new Addressee(
                                    callData.AdressatenId,
                                    callData.Adressatenname,
                                    addressee.Phonenumbers
                                );

                                if (addressee.Type != null)
                                {
                                    ((Addressee)foundContact).Type = addressee.Type;
                                }
                            }
                            else
                            {
                                foundContact = new Institution(
                                    callData.AdressatenId,
                                    callData.Adressatenname,
                                    contact.Phonenumbers
                                );
                            }

                            if (contact.Address != null)
                            {
                                foundContact.Address = contact.Address;
                            }

                            foundContact.MultipleAddresses = contact.MultipleAddresses;

                            if (contact.Email != null)
                            {
                                foundContact.Email = contact.Email;
                            }
                            foundContact.MultipleEmails = contact.MultipleEmails;

                            // Renames the copy to the name DATEV sent; the object returned by the
                            // contact lookup keeps its name.
                            if (!string.IsNullOrEmpty(callData.Adressatenname) && !callData.Adressatenname.Equals(contact.Name))
                            {
                                foundContact.Name = callData.Adressatenname;
                            }

                            log.Info($"Identified contact as {contact}.");
                            break;
                        }
                    }
                }

                // Dialed calls never fall through to the search by number below.
                return;
            }

            if (string.IsNullOrEmpty(callData.CalledNumber))
            {
                return;
            }

            foundContacts = sddComponent.GetContactsForPhonenumber(callData.CalledNumber);

            // With several matches nothing is set now. The dialog runs on its own task so the
            // write lock is released, and it may later pick a contact through SelectContact.
            if (foundContacts.Count > 1)
            {
                log.Info($"Multiple contact results for number {callData.CalledNumber}. Opening selection dialog.");

                // Show selection dialog in separate task to avoid blocking.
                new Task(() =>
                    {
                        selectionNeededEventHandler.HandleSelectionNeededEvent(callId, callData.CalledNumber, foundContacts);
                    }
                ).Start();
            }
            else if (foundContacts.Count == 1)
            {
                foundContact = foundContacts[0];
                callData.AdressatenId = foundContact.Id;
                callData.Adressatenname = foundContact.Name;
                callData.DataSource = foundContact.DataSource;
                log.Info($"Identified contact as {foundContact}.");
            }
        }
    }
}
