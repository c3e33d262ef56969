/*
 * Ninject module that registers both services as singletons; each Bind covers the interface and
 * its concrete class together, so both types resolve to one shared instance.
 */
using DatevContactExporterGui.Service.Api;
using DatevContactExporterGui.Service.Bean;
using Ninject.Modules;

namespace DatevContactExporterGui.Service
{
	public class ServiceModule : NinjectModule
	{
		public override void Load()
		{
			Bind<IApplicationService, ApplicationService>().To<ApplicationService>().InSingletonScope();
			Bind<IServiceControlService, ServiceControlService>().To<ServiceControlService>().InSingletonScope();
		}
	}
}
