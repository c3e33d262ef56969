/*
 * Registers the config file and encryption services with Ninject as singletons, so each kernel
 * hands out one shared instance of each.
 */
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Bean;
using Ninject.Modules;

namespace DatevContactExporter.Commons
{
    public class CommonsModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IConfigFileService>().To<ConfigFileService>().InSingletonScope();
            Bind<IEncryptionService>().To<EncryptionService>().InSingletonScope();
        }
    }
}
