/*
 * Reconciles the phonebooks held by the module component with the contacts in DATEV SDD, handling
 * addressees and institutions separately. For each requested phonebook, it fetches the SDD
 * contacts and converts them to a number-to-name map. It compares that map with the module's
 * current map, sends new and changed numbers to be added and stale numbers to be removed, and logs
 * the counts. A phonebook whose sync flag in the configuration is off is emptied instead. A call
 * made while another is running returns at once, and failures are logged rather than thrown.
 */
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using DatevContactExporter.Component;
using DatevClient.DatevSddModel;
using DatevContactExporterService.Exceptions;
using Ninject;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DatevContactExporterService.Component {

    class SyncComponent {

        /// <summary>
        /// Per-phonebook tallies for the log message: new numbers, numbers whose name changed,
        /// numbers removed, and numbers found unchanged.
        /// </summary>
        private class ResultCount {
            public int Inserted = 0, Updated = 0, Deleted = 0, Validated = 0;
        }

        /// <summary>
        /// Set for the whole duration of a run and cleared in finally, even on failure. Any call
        /// that finds it set returns without syncing.
        /// </summary>
        private Boolean inProgress = false;

        [Inject]
        public EventLog eventLog { private get; set; }

        [Inject]
        public ConfigurationComponent configComponent { private get; set; }

        [Inject]
        public ConverterComponent converterComponent { private get; set; }

        [Inject]
        public DatevSddComponent sddComponent { private get; set; }

        [Inject]
        public IEncryptionService encryptionService { private get; set; }

        [Inject]
        public StarfaceModuleComponent moduleComponent { private get; set; }

        public void Sync(Boolean addressees, Boolean institutions) {
            if (!addressees && !institutions) {
                return;
            }

            if (inProgress) {
                return;
            }

            try {
                inProgress = true;
                // The configuration is read once, so both phonebooks in this run use the same
                // snapshot even if a reload happens meanwhile.
                Configuration config = configComponent.Configuration;
                if (addressees) {
                    SyncOrDelete(config, Model.Phonebook.ADDRESSEES, config.SyncAddressees);
                }
                if (institutions) {
                    SyncOrDelete(config, Model.Phonebook.INSTITUTIONS, config.SyncInstitutions);
                }
            }
            catch (XmlRpcException e) {
                eventLog.WriteEntry(e.Message, EventLogEntryType.Warning);
            }
            catch (Exception e) {
                eventLog.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }
            finally {
                inProgress = false;
            }
        }

        /// <summary>
        /// Runs the comparison sync when the phonebook's flag is on. Otherwise it deletes every
        /// number in that phonebook, so turning a flag off clears its entries on the next run.
        /// </summary>
        private void SyncOrDelete(Configuration config, String phonebook, Boolean sync) {
            if (sync) {
                ResultCount count = Sync(config, phonebook);
                eventLog.WriteEntry(
                    String.Format(
                        "Export successful! Inserted {0}, updated {1}, deleted {2} and validated {3} phonenumbers of {4}.",
                        count.Inserted, count.Updated, count.Deleted, count.Validated, phonebook),
                    EventLogEntryType.Information);
            }
            else {
                DeletePhoneBook(config, phonebook);
            }
        }

        /// <summary>
        /// Worked example: SDD gives {A:"X", B:"Y", C:"Z"} and the module holds {A:"X", B:"W",
        /// D:"V"}. A is validated, B is updated, C is inserted, and D is the only number left, so 1
        /// is deleted. B and C are added and D is removed.
        /// </summary>
        private ResultCount Sync(Configuration config, String phonebook) {
            eventLog.WriteEntry(
                String.Format("Starting {0} export.", phonebook),
                EventLogEntryType.Information);

            ResultCount count = new ResultCount();
            // Any phonebook string other than INSTITUTIONS takes the addressees branch.
            if (Model.Phonebook.INSTITUTIONS.Equals(phonebook)) {
                List<DatevContact> sddContacts = sddComponent.FetchInstitutions();
                eventLog.WriteEntry(
                    String.Format("Fetched {0} institutions from DATEV SDD.", sddContacts.Count),
                    EventLogEntryType.Information);

                IDictionary<String, String> sddInstitutions = converterComponent.Convert(sddContacts);
                IDictionary<String, String> sfInstitutions = moduleComponent.GetInstitutions(config);

                IDictionary<String, String> toCreate = new Dictionary<String, String>();
                foreach (KeyValuePair<String, String> entry in sddInstitutions) {
                    if (sfInstitutions.ContainsKey(entry.Key)) {
                        // The name comparison is exact and case-sensitive, so a difference in case
                        // alone counts as an update and resends the entry.
                        if (sfInstitutions[entry.Key].Equals(entry.Value)) {
                            count.Validated++;
                        }
                        else {
                            toCreate[entry.Key] = entry.Value;
                            count.Updated++;
                        }
                        // Matched numbers are removed from the map the module component returned.
                        // After the loop, only numbers that SDD no longer has remain in it.
                        sfInstitutions.Remove(entry.Key);
                    }
                    else {
                        toCreate[entry.Key] = entry.Value;
                        count.Inserted++;
                    }
                }

                // Deleted is counted from the leftovers before the remove call is made, so it
                // reflects what was sent for removal.
                count.Deleted = sfInstitutions.Count;

                // Adds run before removals; removals are passed the remaining phone numbers, the keys
                // of the phonebook.
                moduleComponent.AddInstitutions(config, toCreate);
                moduleComponent.RemoveInstitutions(config, sfInstitutions.Keys.ToList());
            }
            else {
                List<DatevContact> sddContacts = sddComponent.FetchAddressees();
                eventLog.WriteEntry(
                    String.Format("Fetched {0} addressees from DATEV SDD.", sddContacts.Count),
                    EventLogEntryType.Information);

                IDictionary<String, String> sddAddressees = converterComponent.Convert(sddContacts);
                IDictionary<String, String> sfAddressees = moduleComponent.GetAddressees(config);

                IDictionary<String, String> toCreate = new Dictionary<String, String>();
                foreach (KeyValuePair<String, String> entry in sddAddressees) {
                    if (sfAddressees.ContainsKey(entry.Key)) {
                        if (sfAddressees[entry.Key].Equals(entry.Value)) {
                            count.Validated++;
                        }
                        else {
                            toCreate[entry.Key] = entry.Value;
                            count.Updated++;
                        }
                        sfAddressees.Remove(entry.Key);
                    }
                    else {
                        toCreate[entry.Key] = entry.Value;
                        count.Inserted++;
                    }
                }

                count.Deleted = sfAddressees.Count;

                // Same order as institutions: upserts first, then removal of stale entries by
                // number.
                moduleComponent.AddAddressees(config, toCreate);
                moduleComponent.RemoveAddressees(config, sfAddressees.Keys.ToList());
            }

            return count;
        }

        /// <summary>
        /// Like Sync, this uses the addressees branch for any name other than INSTITUTIONS. The
        /// logged count is whatever the module component's remove-all returns.
        /// </summary>
        private void DeletePhoneBook(Configuration config, String phonebook) {
            if (Model.Phonebook.INSTITUTIONS.Equals(phonebook)) {
                int count = moduleComponent.RemoveAllInstitutions(config);
                eventLog.WriteEntry(
                    String.Format("Deleted all {0} phonenumbers of {1}.", count, phonebook),
                    EventLogEntryType.Information);
            }
            else {
                int count = moduleComponent.RemoveAllAddressees(config);
                eventLog.WriteEntry(
                    String.Format("Deleted all {0} phonenumbers of {1}.", count, phonebook),
                    EventLogEntryType.Information);
            }
        }

    }

}
