/*
 * Registers the service's classes with Ninject, each as a singleton, so one instance of each
 * serves the whole application once Ninjector loads this module.
 */
using DatevClient.DatevSddModel;
using DatevClient.Service.Api;
using DatevClient.Service.Bean;
using DatevClient.Service.Component;
using DatevClient.Service.License;
using Datev.Cti.Buddylib;
using LicenseProxyClient.Api;
using Ninject.Modules;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.v30.client;
using DatevClient.Service.Model;

namespace DatevClient.Service
{
    public class ServiceModule : NinjectModule
    {
        public override void Load()
        {
            // Binding two types in one call maps both the interface and the concrete class to the
            // same singleton, so code asking for either gets one shared instance.
            Bind<IApplicationService, ApplicationService>().To<ApplicationService>().InSingletonScope();
            Bind<IStarfaceService, StarfaceService>().To<StarfaceService>().InSingletonScope();
            Bind<IDatevCtiService, DatevCtiService>().To<DatevCtiService>().InSingletonScope();
            Bind<IAutostartService, AutostartService>().To<AutostartService>().InSingletonScope();
            Bind<IConfigurationService, ConfigurationService>().To<ConfigurationService>().InSingletonScope();

            Bind<DatevCallComponent>().To<DatevCallComponent>().InSingletonScope();
            Bind<DatevCallDataComponent>().To<DatevCallDataComponent>().InSingletonScope();
            
            Bind<DatevSddComponent>().To<DatevSddComponent>().InSingletonScope();

            Bind<LicenseWarningComponent>().To<LicenseWarningComponent>().InSingletonScope();
            // The proxy type from the library and the local License.LicenseProxyComponent both
            // resolve to the one local instance, which LicenseComponent receives through property
            // injection.
            Bind<LicenseProxyClient.Api.LicenseProxyComponent, License.LicenseProxyComponent>().To<License.LicenseProxyComponent>().InSingletonScope();
            Bind<LicenseComponent>().To<LicenseComponent>().InSingletonScope();

            // Each Uci component is also bound to the event interface it implements, so whatever
            // resolves that event interface reaches the same singleton that handles those events.
            Bind<UciConnectionEvents, UciConnectionComponent>().To<UciConnectionComponent>().InSingletonScope();
            Bind<UciCallEvents, UciCallComponent>().To<UciCallComponent>().InSingletonScope();
            Bind<UciUserStateEvents, UciUserStateComponent>().To<UciUserStateComponent>().InSingletonScope();
            Bind<UciSystemEvents, UciLineConfigComponent>().To<UciLineConfigComponent>().InSingletonScope();

            Bind<DatevBuddyAdapterComponent>().To<DatevBuddyAdapterComponent>().InSingletonScope();
        }
    }
}
