/*
 * A Ninject module that registers the service, its application and command services, and every
 * component and module in singleton scope, so each kernel hands out one shared instance of each.
 * Program loads it into the kernel before resolving ServiceBase.
 */
using DatevClient.DatevSdd;
using DatevContactExporter.Component;
using DatevContactExporterService.Api;
using DatevContactExporterService.Bean;
using DatevContactExporterService.Component;
using Ninject.Modules;
using System.Diagnostics;
using System.ServiceProcess;

namespace DatevContactExporterService
{
    public class ExporterServiceModule : NinjectModule
    {
        public override void Load()
        {
            Bind<EventLog>().To<EventLog>().InSingletonScope();
            // Binding both ServiceBase and the concrete service type in one call makes them share
            // one singleton, so resolving either one yields the same object.
            Bind<ServiceBase, DatevContactExporterService>().To<DatevContactExporterService>().InSingletonScope();
            Bind<IApplicationService>().To<ApplicationService>().InSingletonScope();
            Bind<ICommandService>().To<CommandService>().InSingletonScope();
            Bind<ConfigurationComponent>().To<ConfigurationComponent>().InSingletonScope();
            Bind<ConverterComponent>().To<ConverterComponent>().InSingletonScope();
            Bind<DatevSddComponent>().To<DatevSddComponent>().InSingletonScope();
            Bind<SyncComponent>().To<SyncComponent>().InSingletonScope();
            Bind<TimerComponent>().To<TimerComponent>().InSingletonScope();            
            Bind<StarfaceModuleComponent>().To<StarfaceModuleComponent>().InSingletonScope();
            Bind<StarfaceModuleXmlRpcComponent>().To<StarfaceModuleXmlRpcComponent>().InSingletonScope();
            Bind<DatevSddModule>().To<DatevSddModule>().InSingletonScope();
        }
    }
}
