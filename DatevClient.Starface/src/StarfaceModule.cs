/*
 * Registers the remote with Ninject as a singleton, so all consumers share one instance and its
 * proxy.
 */
using DatevClient.Starface.Api;
using DatevClient.Starface.Bean;
using Ninject.Modules;

namespace DatevClient.Starface
{
    public class StarfaceModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IStarfaceRemote>().To<StarfaceRemote>().InSingletonScope();
        }
    }
}
