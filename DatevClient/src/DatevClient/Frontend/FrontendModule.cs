/*
 * Registers the frontend's windows, controllers and event handlers with Ninject, and hands the
 * already existing App instance to the container as a constant.
 */
using DatevClient.Frontend.Api;
using DatevClient.Frontend.Controller;
using DatevClient.Frontend.EventHandler;
using DatevClient.Service.Api.EventHandler;
using Ninject.Modules;

namespace DatevClient.Frontend
{
	public class FrontendModule : NinjectModule
	{
		private readonly App app;
		
		public FrontendModule(App app)
		{
			this.app = app;
		}

		public override void Load()
		{
			// The App is created outside the container and passed to the constructor, so every
			// [Inject] App property receives that same instance.
			Bind<App>().ToConstant(app);

			Bind<ITrayController>().To<TrayController>().InSingletonScope();
			Bind<ISettingsWindow>().To<SettingsWindow>().InSingletonScope();
			Bind<ISplashScreen>().To<SplashScreen>().InSingletonScope();
			
			Bind<IInfoWindow>().To<InfoWindow>().InSingletonScope();
			// Transient scope gives a new window for each resolution, which is why the handlers
			// call Get<IErrorWindow>() for every message instead of holding a single window.
			Bind<ICallWindow>().To<CallWindow>().InTransientScope();
			Bind<ISelectionWindow>().To<SelectionWindow>().InTransientScope();
			Bind<IErrorWindow>().To<ErrorWindow>().InTransientScope();

			Bind<IApplicationEventHandler>().To<ApplicationEventHandler>().InSingletonScope();
			Bind<IConnectionStatusEventHandler>().To<ConnectionStatusEventHandler>().InSingletonScope();
			Bind<ICallEventHandler>().To<CallEventHandler>().InSingletonScope();
			Bind<ISelectionNeededEventHandler>().To<SelectionNeededEventHandler>().InSingletonScope();
			Bind<IErrorHandler>().To<ErrorHandler>().InSingletonScope();
			Bind<IWarningHandler>().To<WarningHandler>().InSingletonScope();
		}
	}
}
