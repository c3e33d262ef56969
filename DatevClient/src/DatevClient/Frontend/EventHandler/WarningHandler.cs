/*
 * Maps each Warning to a localized format string and shows the formatted text in a new error
 * window with exit code -1. Every public overload funnels into ShowErrorWindow and converts
 * numbers to strings first, so the format only ever receives zero, one or two string arguments.
 */
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api.EventHandler;
using Ninject;
using System;

namespace DatevClient.Frontend.EventHandler
{
	using Resources = DatevClient.Frontend.Resources.i18n.messages;

	class WarningHandler : IWarningHandler
	{
		[Inject]
		public App app { private get; set; }

		public void ShowWarning(Warning warning)
		{
			ShowErrorWindow(warning, null, null);
		}

		public void ShowWarning(Warning warning, string value)
		{
			ShowErrorWindow(warning, value, null);
		}

		public void ShowWarning(Warning warning, string value, long number)
		{
			ShowErrorWindow(warning, value, number.ToString());
		}

		public void ShowWarning(Warning warning, string value1, string value2)
		{
			ShowErrorWindow(warning, value1, value2);
		}

		public void ShowWarning(Warning warning, long number1, long number2)
		{
			ShowErrorWindow(warning, number1.ToString(), number2.ToString());
		}

		/// <summary>
		/// Arguments are filled in by position, so a chosen resource with more placeholders than
		/// the number of supplied values makes String.Format throw a FormatException.
		/// </summary>
		private void ShowErrorWindow(Warning warning, string value1, string value2)
		{
			string format;
			switch (warning)
			{
				case Warning.LICENSE_EXPIRATION:
					format = Resources.LicenseExpiration;
					break;
				case Warning.LICENSE_EXPIRED:
					format = Resources.LicenseExpired;
					break;
				case Warning.LICENSE_VERSION_NOT_LICENSED:
					format = Resources.LicenseVersionNotLicensed;
					break;
				case Warning.LICENSE_VERSION_TOO_OLD:
					format = Resources.LicenseVersionTooOld;
					break;
				case Warning.LICENSE_VERSION_TOO_NEW:
					format = Resources.LicenseVersionTooNew;
					break;
				case Warning.LICENSE_MAX_USERS_EXCEEDED:
					format = Resources.LicenseMaxUsersExceeded;
					break;
				case Warning.LICENSE_PRODUCT_NOT_CLOUD_READY:
					format = Resources.LicenseProductNotCloudReady;
					break;
				case Warning.LICENSE_SERVER_RESPONSE:
					format = Resources.LicenseServerResponse;
					break;
				case Warning.LICENSE_SERVER_UNREACHABLE:
					format = Resources.LicenseServerUnreachable;
					break;
				case Warning.LICENSE_NO_LICENSE_FILE:
					format = Resources.LicenseNoLicenseFile;
					break;
				case Warning.STARFACE_UNREACHABLE:
					format = Resources.StarfaceNotReachable;
					break;
				// Any Warning not listed above falls back to the LicenseBadFeeling text.
				default:
					format = Resources.LicenseBadFeeling;
					break;
			}

			string formatted;
			// The null checks decide how many arguments are passed. When value1 is null the format
			// is shown as it is, and value2 is ignored even if set. Example: ShowWarning(w, 3, 5)
			// arrives here as "3" and "5" and calls String.Format(format, "3", "5").
			if (value1 == null)
				formatted = format;
			else if (value2 == null)
				formatted = String.Format(format, value1);
			else
				formatted = String.Format(format, value1, value2);

			app.InvokeIfNeeded(() => Ninjector.GetKernel().Get<IErrorWindow>().Show(formatted, -1));
		}
	}
}
