/*
 * Hooks the Windows service's pause, continue and custom-command events and carries out the tasks
 * those commands trigger. All work goes through static references on Tools, which must be set
 * before any event fires. FireCommand sends a numbered command to the installed service through
 * ServiceController, and OnCustomCommand receives that number inside the service and dispatches on
 * it. The addressee and institution batch methods compare remote entries with local source entries
 * by id, then remove, update or add remote entries through the module component.
 */
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using DatevContactExporterService.Api;
using DatevContactExporterService.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace DatevContactExporterService.Bean
{
    internal class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Call this once per service instance, because each call subscribes another set of
        /// handlers and every pause or command would then run once for each subscription.
        /// </summary>
        public void RegisterAllEvents(ServiceBase service)
        {
            service.PauseCalled += delegate { this.OnPause(service); };
            service.ContinueCalled += delegate { this.OnContinue(service); };
            service.CustomCommandExecuted += delegate (object sender, CustomCommandExecutedEventArgs e) { this.OnCustomCommand(e); };
        }

        /// <summary>
        /// Besides logging, pause and continue only stop and resume the timer component; a command
        /// that is already running is not interrupted.
        /// </summary>
        public void OnPause(ServiceBase service)
        {
            service.Log("Dienst pausiert.");
            Tools.TIMERCOMPONENT.Pause();
        }

        public void OnContinue(ServiceBase service)
        {
            service.Log("Dienst fortgesetzt.");
            Tools.TIMERCOMPONENT.Continue();
        }

        /// <summary>
        /// Looks up the installed service whose name equals Tools.SERVICE.ServiceName and sends it
        /// a numeric code. The code is derived from the enum member's name by removing underscores,
        /// so _401 becomes "401" and then 401. The method throws when the name is null or when no
        /// installed service matches it.
        /// </summary>
        public void FireCommand(DatevContactExporterServiceCommands command)
        {
            if (Tools.SERVICE.ServiceName == null)
            {
                throw new Exception("No Service name found");
            }

#pragma warning disable CA1416 // Platformkompatibilität überprüfen
            ServiceController controller = ServiceController.GetServices().FirstOrDefault(serviceController => Tools.SERVICE.ServiceName.Equals(serviceController.ServiceName));
#pragma warning restore CA1416 // Platformkompatibilität überprüfen

            if (controller == null)
            {
                throw new Exception("No Service name found");
            }

            int intCommand = Convert.ToInt32(command.ToString().Replace("_", ""));

#pragma warning disable CA1416 // Platformkompatibilität überprüfen
            controller.ExecuteCommand(intCommand);
#pragma warning restore CA1416 // Platformkompatibilität überprüfen
        }

        /// <summary>
        /// Logs the received command and its argument count with event id 1, then dispatches. Any
        /// code without a matching case is logged as an error and nothing else happens.
        /// </summary>
        public void OnCustomCommand(CustomCommandExecutedEventArgs customCommandExecutedEventArgs)
        {
            Tools.SERVICE.Log(customCommandExecutedEventArgs.Command + " - " + customCommandExecutedEventArgs.ArgumentCount, EventLogEntryType.Information, 1);

            switch (customCommandExecutedEventArgs.Command)
            {

                // Manage connections.
                // Ole DB:      CommandCode = 101       CustomCommand = _101             EventLogEvent-ID = 1101
                // Starface:    CommandCode = 141       CustomCommand = _141             EventLogEvent-ID = 1141
                #region Manage connections

                case DatevContactExporterServiceCommands._101:
                    Tools.SERVICE.Log("Ole Db Verbindung erneuern...");
                    Tools.CONFIGURATIONCOMPONENT.RenewOleDbConnection();

                    // Success is logged only when both the configuration and its new connection
                    // are non-null, so a failed renewal leaves no success entry in the log.
                    if (Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION != null && Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION.OleDbConnection != null)
                    {
                        Tools.SERVICE.Log("Ole Db Verbindung erneuert..");
                    }

                    break;

                case DatevContactExporterServiceCommands._141:
                    Tools.SERVICE.Log("Starface Verbindung erneuern...");
                    Tools.CONFIGURATIONCOMPONENT.RenewStarfaceConnection();

                    if (Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION != null && Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION.StarfaceConnection)
                    {
                        Tools.SERVICE.Log("Starface Verbindung erneuert..");
                    }

                    break;
                #endregion


                // Delete addressees and institutions.
                // Addressees:      CommandCode = 201       CustomCommand = _201             EventLogEvent-ID = 2201
                // Institutions:    CommandCode = 202       CustomCommand = _202             EventLogEvent-ID = 2202
                #region Delete(Remove) modules

                case DatevContactExporterServiceCommands._201:
                    this.RemoveAllAddressees();
                    break;

                case DatevContactExporterServiceCommands._202:
                    this.RemoveAllInstitutions();
                    break;
                #endregion


                // Create modules.
                // Create database table:   CommandCode = 301       CustomCommand = _301             EventLogEvent-ID = 3301
                #region Create modules

                case DatevContactExporterServiceCommands._301:
                    this.CreateDatevSddTable();
                    break;
                #endregion


                // Sync modules.
                // Addressees:      CommandCode = 401       CustomCommand = _401             EventLogEvent-ID = 4401
                // Institutions:    CommandCode = 402       CustomCommand = _402             EventLogEvent-ID = 4402
                // Full (Batch):    CommandCode = 410       CustomCommand = _410             EventLogEvent-ID = 4410
                #region Sync modules

                case DatevContactExporterServiceCommands._401:
                    this.BatchAddressees(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
                    break;

                case DatevContactExporterServiceCommands._402:
                    this.BatchInstitutions(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
                    break;

                case DatevContactExporterServiceCommands._410:
                    this.BatchAll(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
                    break;
                #endregion

                default:
                    Tools.SERVICE.Log("Invalid service command: " + customCommandExecutedEventArgs.Command, EventLogEntryType.Error);
                    break;
            }
        }

        #region Helper methods to manage sync


        /// <summary>
        /// Logs the count returned by the remote removeAllAddressees call as its only result.
        /// </summary>
        public void RemoveAllAddressees()
        {
            Tools.SERVICE.Log("Starte Löschen der Adressen in Starface...");
            int number = Tools.STARFACEMODULECOMPONENT.RemoveAllAddressees(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
            Tools.SERVICE.Log("Aktuell angelegte Adressen: " + number);
        }

        public void RemoveAllInstitutions()
        {
            Tools.SERVICE.Log("Starte Löschen der Institutionen in Starface...");
            int number = Tools.STARFACEMODULECOMPONENT.RemoveAllInstitutions(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
            Tools.SERVICE.Log("Aktuell angelegte Institutionen: " + number);
        }

        /// <summary>
        /// Forwards the current configuration to the module's CreateAll and logs only the start.
        /// </summary>
        public void CreateDatevSddTable()
        {
            Tools.SERVICE.Log("Starte Anlegen der DATEV SDD Tabelle und Ansichten in Datenbank...");
            Tools.DATEVSDDMODULE.CreateAll(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
        }

        /// <summary>
        /// Reads both sides, then walks the remote entries. An id that is missing locally is
        /// removed, and a changed value is sent with the local value, each in its own request. With
        /// remote {a:1, b:2} and local {a:1, c:3}, b is removed, a is left unchanged, and c remains
        /// in the local copy for the final add. ToDictionary throws when local ids repeat.
        /// </summary>
        public void BatchAddressees(Configuration configuration)
        {
            Tools.SERVICE.Log("Starte Adressen Synchronisation zwische DATEV SSD und Starface...");

            IDictionary<string, string> addressees = Tools.STARFACEMODULECOMPONENT.GetAddressees(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
            IDictionary<string, string> dicAddressees = Tools.DATEVSDDMODULE.GetAddressees(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION).ToDictionary(key => key.id, value => value.phone);

            Tools.SERVICE.Log("Aktuell angelegte Adressen in Starface: " + addressees.Count);
            Tools.SERVICE.Log("Aktuell angelegte Adressen in DATEV SSD: " + dicAddressees.Count);

            foreach (var addressee in addressees)
            {
                // Delete Addressee
                if (!dicAddressees.ContainsKey(addressee.Key))
                {
                    List<string> addresseesToDelete = new List<string>
                    {
                        addressee.Key
                    };

                    Tools.STARFACEMODULECOMPONENT.RemoveAddressees(configuration, addresseesToDelete);
                    continue;
                }

                // Update Addressee, if different.
                if (addressee.Value != dicAddressees[addressee.Key])
                {
                    IDictionary<string, string> addresseesToUpdate = new Dictionary<string, string>
                    {
                        { addressee.Key, dicAddressees[addressee.Key] }
                    };

                    Tools.STARFACEMODULECOMPONENT.AddAddressees(configuration, addresseesToUpdate);
                }

                // Always remove entries to differentiate between an addressees list and institution list.
                dicAddressees.Remove(addressee.Key);
            }

            // Ids still in the local copy do not exist remotely and are all sent together, in
            // batches of 1000, by AddAddressees.
            if (dicAddressees.Count > 0)
            {
                Tools.STARFACEMODULECOMPONENT.AddAddressees(configuration, dicAddressees);
            }

            Tools.SERVICE.Log("Adressen Synchronisation abgeschlossen...");
        }

        /// <summary>
        /// Follows the same remove, update and add steps as BatchAddressees, applied to
        /// institutions.
        /// </summary>
        public void BatchInstitutions(Configuration configuration)
        {
            Tools.SERVICE.Log("Starte Institutionen Synchronisation zwische DATEV SSD und Starface...");

            IDictionary<string, string> institutions = Tools.STARFACEMODULECOMPONENT.GetInstitutions(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION);
            IDictionary<string, string> dicInstitutions = Tools.DATEVSDDMODULE.GetInstitutions(Tools.CONFIGURATIONCOMPONENT.DATEV_CONFIGURATION).ToDictionary(key => key.id, value => value.phone);

            Tools.SERVICE.Log("Aktuell angelegte Institutionen in Starface: " + institutions.Count);
            Tools.SERVICE.Log("Aktuell angelegte Institutionen in DATEV SSD: " + dicInstitutions.Count);

            foreach (var institution in institutions)
            {
                // Delete Institution
                if (!dicInstitutions.ContainsKey(institution.Key))
                {
                    List<string> institutionsToDelete = new List<string>
                    {
                        institution.Key
                    };

                    Tools.STARFACEMODULECOMPONENT.RemoveInstitutions(configuration, institutionsToDelete);
                    continue;
                }

                // Update Institution, if different.
                if (institution.Value != dicInstitutions[institution.Key])
                {
                    IDictionary<string, string> institutionsToUpdate = new Dictionary<string, string>
                    {
                        { institution.Key, dicInstitutions[institution.Key] }
                    };

                    Tools.STARFACEMODULECOMPONENT.AddInstitutions(configuration, institutionsToUpdate);
                }

                // Always remove entries to differentiate between an addressees list and institution list.
                dicInstitutions.Remove(institution.Key);
            }

            if (dicInstitutions.Count > 0)
            {
                Tools.STARFACEMODULECOMPONENT.AddInstitutions(configuration, dicInstitutions);
            }

            Tools.SERVICE.Log("Institutionen Synchronisation abgeschlossen...");
        }
        #endregion
        /// <summary>
        /// Wraps the sync component's BatchAll with start and end log entries; any exception it
        /// throws skips the end entry.
        /// </summary>
        public void BatchAll(Configuration configuration)
        {
            Tools.SERVICE.Log("Starte Synchronisation zwische DATEV SSD und Starface...");
            Tools.SYNCCOMPONENT.BatchAll(configuration);
            Tools.SERVICE.Log("Synchronisation abgeschlossen...");
        }
    }
}
