/*
 * Hosts the program as a Windows service whose lifecycle and custom commands are handled by
 * injected components. The constructor sets the service name, turns off automatic event logging
 * and sets the source and log name of an EventLog taken from the Ninject kernel. OnStart and
 * OnStop pass to the application component, and OnCustomCommand passes each numeric command on to
 * the command component.
 */
using System.ServiceProcess;
using System.Diagnostics;
using DatevContactExporter.Commons;
using DatevContactExporterService.Api;
using Ninject;
using DatevContactExporter.Commons.Api.Model;

namespace DatevContactExporterService {
    public class DatevContactExporterService : ServiceBase {

        public const string SERVICE_NAME = "DatevContactExporterService";
        public const string LOG = "DATEV SDD Exporter";
        public const string SOURCE = "DATEV SSD Exporter Dienst";

        /// <summary>
        /// Both components come from property injection and must be set before the service starts,
        /// because the handlers call them directly.
        /// </summary>
        [Inject]
        public IApplicationService applicationComponent { private get; set; }

        [Inject]
        public ICommandService commandComponent { private get; set; }

        public DatevContactExporterService() {
            InitializeComponent();
            AutoLog = false;
            // The configured EventLog is not kept in a field of this class.
            EventLog l = Ninjector.GetKernel().Get<EventLog>();
            l.Source = SOURCE;
            l.Log = LOG;
        }

        protected override void OnStart(string[] args) {
            applicationComponent.OnStart();
        }

        protected override void OnStop() {
            applicationComponent.OnStop();
        }

        protected override void OnCustomCommand(int command) {
            // The integer code is cast straight to ServiceMethod; Windows only delivers custom
            // commands in the range 128 to 255.
            commandComponent.Execute((ServiceMethod)command);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.ServiceName = SERVICE_NAME;
        }

        #endregion
    }
}
