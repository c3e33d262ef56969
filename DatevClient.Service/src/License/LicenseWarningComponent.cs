/*
 * Turns each license problem into a log4net warning plus a call to the injected warning handler,
 * passing a Warning value and the details the handler shows. Each public method covers one case,
 * and LicenseComponent picks the method from the license response code; dates are formatted in the
 * current culture's short date form before they are handed on.
 */
using DatevClient.Service.Api.EventHandler;
using log4net;
using Ninject;
using System;
using System.Globalization;
using System.Reflection;

namespace DatevClient.Service.License
{
    /// <summary>
    /// Performs licensing related warnings.
    /// </summary>
    internal class LicenseWarningComponent
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by Ninject property injection; every method needs it set before it is called.
        /// </summary>
        [Inject]
        public IWarningHandler warningHandler { private get; set; }

        public void ShowExpirationWarning(DateTime validUntil)
        {
            log.Warn(string.Format("License will expire on {0}.", validUntil.ToShortDateString()));
            // The day count is the whole days left, truncated: an end 3 days and 20 hours away
            // passes 3, and one less than a day away passes 0.
            warningHandler.ShowWarning(Warning.LICENSE_EXPIRATION, validUntil.ToString("d", CultureInfo.CurrentCulture), (validUntil - DateTime.Now).Days);
        }
        public void ShowExpiredWarning(DateTime validUntil)
        {
            log.Warn(string.Format("License expired on {0}.", validUntil.ToShortDateString()));
            warningHandler.ShowWarning(Warning.LICENSE_EXPIRED, validUntil.ToString("d", CultureInfo.CurrentCulture));
        }
        public void ShowVersionNotLicensedWarning(string usedVersion, string licensedVersion)
        {
            log.Warn(string.Format("Product version {0} not licensed. The newest licensed version is {1}.", usedVersion, licensedVersion));
            warningHandler.ShowWarning(Warning.LICENSE_VERSION_NOT_LICENSED, usedVersion, licensedVersion);
        }
        public void ShowProductVersionTooOld(string productVersion, string starfaceVersion)
        {
            log.Warn(string.Format("Product version {0} is deprecated for STARFACE version {1}. Send a warning mail to admins.", productVersion, starfaceVersion));
            // productVersion is the major.minor string of the running service; the second value is
            // the host's version taken from the license response.
            warningHandler.ShowWarning(Warning.LICENSE_VERSION_TOO_OLD, productVersion, starfaceVersion);
        }
        public void ShowProductVersionTooNew(string productVersion, string starfaceVersion)
        {
            log.Warn(string.Format("Product version {0} is too new for STARFACE version {1}. Send a warning mail to admins.", productVersion, starfaceVersion));
            warningHandler.ShowWarning(Warning.LICENSE_VERSION_TOO_NEW, productVersion, starfaceVersion);

        }
        public void ShowLicenseServerResponseWarning()
        {
            log.Warn("The license system denied the request.");
            warningHandler.ShowWarning(Warning.LICENSE_SERVER_RESPONSE);
        }
        public void ShowServerNotReachableWarning()
        {
            log.Warn("Could not connect to the license system.");
            warningHandler.ShowWarning(Warning.LICENSE_SERVER_UNREACHABLE);
        }
        public void ShowMaxUsersExceeded(int requestedUsers, int licensedUsers)
        {
            log.Warn(string.Format("{0} users recognized. Licensed users are {1}. Send a warning mail to admins.", requestedUsers, licensedUsers));
            // The handler receives the licensed count first and the requested count second, the
            // reverse of this method's parameter order and of the log text, so the message the
            // handler formats must expect that order.
            warningHandler.ShowWarning(Warning.LICENSE_MAX_USERS_EXCEEDED, licensedUsers, requestedUsers);
        }
        public void ShowProductNotCloudReadyWarning()
        {
            log.Warn("This product is not cloud-ready. Send a warning mail to admins.");
            warningHandler.ShowWarning(Warning.LICENSE_PRODUCT_NOT_CLOUD_READY);
        }
        public void ShowNoLicenseFileWarning()
        {
            log.Warn("License file not found.");
            warningHandler.ShowWarning(Warning.LICENSE_NO_LICENSE_FILE);
        }
        public void ShowBadFeelingWarning()
        {
            log.Warn("Something bad happened.");
            warningHandler.ShowWarning(Warning.BAD_FEELING);
        }
    }
}
