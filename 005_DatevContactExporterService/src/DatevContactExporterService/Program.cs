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
            if (Environment.UserInteractive)
            {
                if (args.Length > 0)
                {
                    switch (args[0])
                    {
                        case "--install":

                            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("DatevContactExporterService")))
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });

                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

                            if (!EventLog.SourceExists("DATEV SSD Exporter Dienst"))
                            {
                                EventLog.CreateEventSource("DATEV SSD Exporter Dienst", "DATEV SDD Exporter");
                            }
                            else if (string.Equals("Application", EventLog.LogNameFromSourceName("DATEV SSD Exporter Dienst", Environment.MachineName)))
                            {
                                EventLog.DeleteEventSource("DATEV SSD Exporter Dienst");
                                EventLog.CreateEventSource("DATEV SSD Exporter Dienst", "DATEV SDD Exporter");
                            }
                            break;

                        case "--uninstall":

                            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("DatevContactExporterService")))
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });

                            if (EventLog.SourceExists("DATEV SSD Exporter Dienst"))
                                EventLog.DeleteEventSource("DATEV SSD Exporter Dienst");

                            break;
                    }
                }

                return;
            }

            var kernel = Ninjector.GetKernel();
            kernel.Load(new ExporterServiceModule());
            ServiceBase.Run(kernel.Get<ServiceBase>());
        }
    }
}
