/*
 * Sends the application's lifecycle notifications (startup, running, shutdown) to the injected
 * event handler and logs around them. At startup it also checks whether the exporter Windows
 * service is installed. Both injected properties must be set before Startup or Shutdown is called.
 */
using System;
using System.Reflection;

using DatevContactExporterGui.Service.Api;
using DatevContactExporterGui.Service.Api.EventHandler;

using log4net;
using Ninject;

namespace DatevContactExporterGui.Service.Bean
{
    class ApplicationService : IApplicationService
    {
        /**
         * LOGGER
         */

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Services

        [Inject]
        public IApplicationEventHandler applicationEventHandler { private get; set; }

        [Inject]
        public IServiceControlService serviceControl { private get; set; }

        #endregion

        /// <see cref="IApplicationService.Startup"/>
        public void Startup()
        {
            log.Info($"Starting up DATEV LDAP Exporter {GetVersionString()} ...");

            applicationEventHandler.ApplicationStartup();

            // If the Windows service is not installed, log a warning.
            if (!serviceControl.IsServiceInstalled())
            {
                log.Warn("The DatevExporterService is not installed.");
            }

            // Blocks the calling thread for two seconds between the startup and running
            // notifications.
            System.Threading.Thread.Sleep(2000);

            applicationEventHandler.ApplicationRunning();

            log.Info("Running...");
        }

        /// <see cref="IApplicationService.Shutdown"/>
        public void Shutdown()
        {
            applicationEventHandler.ApplicationShutdown();

            log.Info("Bye!");
        }

        public string GetVersionString()
        {
            Version thisVersion = Assembly.GetEntryAssembly().GetName().Version;
            if (thisVersion.Revision > 0)
            {
                return $"v{thisVersion.Major}.{thisVersion.Minor}.{thisVersion.Build}.{thisVersion.Revision}";
            }

            if (thisVersion.Build > 0)
            {
                return $"v{thisVersion.Major}.{thisVersion.Minor}.{thisVersion.Build}";
            }

            return $"v{thisVersion.Major}.{thisVersion.Minor}";
        }
    }
}
