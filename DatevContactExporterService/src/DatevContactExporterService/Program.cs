/*
 * Serves as the process entry point. Started from a console, it installs or uninstalls the service
 * and its event log source depending on the first argument, and does nothing for any other or
 * missing argument. Started by the service control manager, it builds the Ninject kernel, loads
 * the service module and runs the resolved service.
 */
using DatevContactExporter.Commons;
using Ninject;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace DatevContactExporterService
{
    static class Program
    {
        static void Main(string[] args)
        {
            // UserInteractive is false when the service control manager launches the process, so
            // only console runs take this branch.
            if (Environment.UserInteractive)
            {
                if (args.Length > 0)
                {
                    switch (args[0])
                    {
                        case "--install":

                            // An existing installation is uninstalled first so that the following
                            // install can register the service again without conflict.
                            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(DatevContactExporterService.SERVICE_NAME)))
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });

                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

                            if (!EventLog.SourceExists(DatevContactExporterService.SOURCE))
                            {
                                EventLog.CreateEventSource(DatevContactExporterService.SOURCE, DatevContactExporterService.LOG);
                            }
                            else if (string.Equals("Application", EventLog.LogNameFromSourceName(DatevContactExporterService.SOURCE, Environment.MachineName)))
                            {
                                EventLog.DeleteEventSource(DatevContactExporterService.SOURCE);
                                EventLog.CreateEventSource(DatevContactExporterService.SOURCE, DatevContactExporterService.LOG);
                            }
                            break;

                        case "--uninstall":

                            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(DatevContactExporterService.SERVICE_NAME)))
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });

                            if (EventLog.SourceExists(DatevContactExporterService.SOURCE))
                                EventLog.DeleteEventSource(DatevContactExporterService.SOURCE);

                            break;
                    }
                }

                return;
            }

            // Run blocks until the service stops, and the kernel resolves ServiceBase to the
            // singleton service bound in ExporterServiceModule.
            var kernel = Ninjector.GetKernel();
            kernel.Load(new ExporterServiceModule());
            ServiceBase.Run(kernel.Get<ServiceBase>());
        }
    }
}
