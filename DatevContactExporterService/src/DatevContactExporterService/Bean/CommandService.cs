/*
 * Dispatches a received ServiceMethod to the matching component. RELOAD_CONFIGURATION re-reads the
 * configuration file and logs it, EXPORT_DATA syncs both phonebooks, and any other value is only
 * logged. Exceptions are caught and logged as errors, so a failing command doesn't reach the
 * caller.
 */
using DatevContactExporter.Commons.Api.Model;
using System;
using Ninject;
using System.Diagnostics;
using DatevContactExporterService.Api;
using DatevContactExporterService.Component;

namespace DatevContactExporterService.Bean {

    class CommandService : ICommandService {

        [Inject]
        public EventLog eventLog { private get; set; }

        [Inject]
        public ConfigurationComponent configComponent { private get; set; }

        [Inject]
        public SyncComponent syncComponent { private get; set; }

        public void Execute(ServiceMethod method) {
            try {
                switch (method) {
                    case ServiceMethod.RELOAD_CONFIGURATION:
                        ReloadConfiguration();
                        break;
                    case ServiceMethod.EXPORT_DATA:
                        ExportData();
                        break;
                    default:
                        eventLog.WriteEntry(String.Format("Received unknown method call {0}. Do nothing.", method));
                        break;
                }
            }
            catch (Exception e) {
                eventLog.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }
        }

        private void ReloadConfiguration() {
            configComponent.LoadConfiguration();

            eventLog.WriteEntry("Reloaded configuration");
        }

        private void ExportData() {
            // This runs on the caller's thread. If a timer or startup sync is already in progress,
            // SyncComponent returns at once and this command exports nothing.
            syncComponent.Sync(true, true);
        }

    }

}
