/*
 * Shows and hides the frontend windows in response to the four application lifecycle callbacks,
 * running each step through the injected App's InvokeIfNeeded. The tray and splash screen are
 * bound as singletons, so the tray shown at startup is the same one disposed at shutdown.
 */
using DatevClient.Frontend.Api;
using DatevClient.Service.Api.EventHandler;
using Ninject;
using System;

namespace DatevClient.Frontend.EventHandler
{
	class ApplicationEventHandler : IApplicationEventHandler
	{
		[Inject]
		public App app { private get; set; }

		[Inject]
		public ISplashScreen splashScreen { private get; set; }

		[Inject]
		public ITrayController trayController { private get; set; }

		[Inject]
		public ISettingsWindow settingsWindow { private get; set; }

		public void ApplicationStartup()
		{
			app.InvokeIfNeeded(new Action(() =>
			{
				splashScreen.Show();
				trayController.Show();
				trayController.ApplyStatus();
			}));
		}

		public void ApplicationRunning()
		{
			app.InvokeIfNeeded(new Action(() =>
			{
				splashScreen.Hide();
			}));
		}

		public void ApplicationInit()
		{
			app.InvokeIfNeeded(new Action(() =>
			{
				settingsWindow.ShowSettings();
			}));
		}

		public void ApplicationShutdown()
		{
			app.InvokeIfNeeded(new Action(() =>
			{
				trayController.Dispose();
			}));
		}
	}
}
