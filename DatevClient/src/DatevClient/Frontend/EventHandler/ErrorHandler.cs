/*
 * Turns a service-level Error into an error window with the matching localized message, resolving
 * a new window from the Ninject kernel for each call. Show passes -1 as the exit code while
 * ShowAndExit forwards the caller's code to the window. Error values other than the two handled
 * cases show nothing.
 */
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api.EventHandler;
using Ninject;
using Error = DatevClient.Service.Api.EventHandler.Error;

namespace DatevClient.Frontend.EventHandler
{
	using Resources = DatevClient.Frontend.Resources.i18n.messages;

	class ErrorHandler : IErrorHandler
	{
		[Inject]
		public App app { private get; set; }

		public void Show(Error error)
		{
			ShowErrorWindow(error, -1);
		}

		public void ShowAndExit(Error error, int exitCode)
		{
			ShowErrorWindow(error, exitCode);
		}

		private void ShowErrorWindow(Error error, int exitCode)
		{
			switch (error)
			{
				case Error.DATEV_NOT_INSTALLED:
					app.InvokeIfNeeded(() => Ninjector.GetKernel().Get<IErrorWindow>().Show(Resources.DatevNotInstalled, exitCode));
					break;
				case Error.DATEV_INACTIVE:
					app.InvokeIfNeeded(() => Ninjector.GetKernel().Get<IErrorWindow>().Show(Resources.ErrorDatevInactive, exitCode));
					break;
			}
		}
	}
}
