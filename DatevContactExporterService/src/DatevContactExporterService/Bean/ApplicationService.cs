/*
 * Connects the service's start and stop to the injected components. OnStart loads the
 * configuration, logs a start message with the entry assembly's version, and then, on a background
 * task, runs a full sync of both phonebooks before starting the periodic timer. OnStop stops the
 * timer. Exceptions thrown synchronously in either method are written to the event log as errors
 * rather than propagated.
 */
using System;
using Ninject;
using System.Diagnostics;
using DatevContactExporterService.Api;
using System.Threading.Tasks;
using DatevContactExporterService.Component;
using System.Reflection;

namespace DatevContactExporterService.Bean {

    class ApplicationService : IApplicationService {

        [Inject]
        public EventLog eventLog { private get; set; }

        [Inject]
        public ConfigurationComponent configComponent { private get; set; }

        [Inject]
        public SyncComponent syncComponent { private get; set; }

        [Inject]
        public TimerComponent timerComponent { private get; set; }

        public void OnStart() {
            try {
                configComponent.LoadConfiguration();

                eventLog.WriteEntry(String.Format("DATEV SDD LDAP Exporter Service {0} started", GetVersionString()));
                // The first sync and the timer start run off the calling thread, so OnStart
                // returns without waiting for the export. The timer starts only after that initial
                // sync finishes, so the two don't overlap at startup.
                new Task(() => {
                    syncComponent.Sync(true, true);
                    timerComponent.Start();
                }).Start();

            }
            catch (Exception e) {
                eventLog.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }
        }

        public void OnStop() {
            try {
                timerComponent.Stop();

                eventLog.WriteEntry("Service stopped");
            }
            catch (Exception e) {
                eventLog.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }
        }

        private String GetVersionString() {
            Version assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
            if (assemblyVersion.Revision > 0) {
                return String.Format("v{0}.{1}.{2}.{3}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build, assemblyVersion.Revision);
            }
            else if (assemblyVersion.Build > 0) {
                return String.Format("v{0}.{1}.{2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
            }

            return String.Format("v{0}.{1}", assemblyVersion.Major, assemblyVersion.Minor);
        }

    }

}
