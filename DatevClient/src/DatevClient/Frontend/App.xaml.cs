using System;
using System.Threading.Tasks;
using System.Windows;
using DatevClient.Service;
using DatevClient.Service.Api;
using Ninject;

namespace DatevClient.Frontend
{
	/// <summary>
	/// The client's start: loads the frontend into the service kernel, checks the configuration
	/// and starts the application off the UI thread.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Runs the action on the UI thread, at once when already there.
		/// </summary>
		public void InvokeIfNeeded(Action action)
		{
			if (Dispatcher.CheckAccess())
				action();
			else
				Dispatcher.Invoke(action);
		}

		private void OnStartup(object sender, StartupEventArgs e)
		{
			var kernel = Ninjector.GetKernel();
			kernel.Load(new FrontendModule(this));
			kernel.Get<IConfigurationService>().CheckConfiguration();
			// Resolved here: its handlers build the windows, which WPF makes only on the UI thread.
			var applicationService = kernel.Get<IApplicationService>();
			// Startup sleeps for the splash time, so it must not block the UI thread.
			Task.Run(() => applicationService.Startup());
		}

		private void OnExit(object sender, ExitEventArgs e)
		{
			Ninjector.GetKernel().Get<IApplicationService>().Shutdown();
		}
	}
}
