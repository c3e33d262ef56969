/*
 * Checks whether this service is licensed by sending a startup request through the injected proxy
 * to the host named in the application settings, and turns the answer into a FULL or LIGHT license
 * level or an exception. A successful answer stores the level in the settings, may raise an expiry
 * warning through the warning component, and starts a timer that sends a refresh request every ten
 * minutes on a background thread. Each failure code shows its warning, stops the timer and throws.
 * ReportShutdown stops the timer before reporting shutdown, so no refresh follows it.
 */
using log4net;
using LicenseProxyClient.Api;
using LicenseProxyClient.Api.Enum;
using LicenseProxyClient.Api.Exception;
using LicenseProxyClient.Api.Model;
using Ninject;
using System;
using System.Linq;
using System.Reflection;
using System.Timers;
using DatevClient.Service.Api.Exception;

namespace DatevClient.Service.License
{
    /// <summary>
    /// Handles all license related logic, ie license verification for the STARFACE license system.
    /// </summary>
    internal class LicenseComponent
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both dependencies are filled by Ninject property injection after construction, so the
        /// constructor must not use them; the private getters keep them readable only inside this
        /// class.
        /// </summary>
        [Inject]
        public LicenseProxyComponent licenseProxyComponent { private get; set; }

        [Inject]
        public LicenseWarningComponent warningComponent { private get; set; }

        // License setting
        public const string MODULE_INSTANCE = "DATEV Client";
        private const string PRODUCT_NO = "olm-10041";
        /// <summary>
        /// Set once in the constructor from the entry assembly, so it follows the running
        /// executable and cannot be a constant.
        /// </summary>
        private readonly string PRODUCT_VERSION;

        // Expiration warning
        private const int WARNING_BEFORE_DAYS = 14;

        // Refresh startup
        private const double REFRESH_RATE = 10 * 60 * 1000; // 10 min
        /// <summary>
        /// Null whenever no refresh is scheduled; only ScheduleRefresh creates it and only
        /// StopRefresh clears it.
        /// </summary>
        private Timer timer;

        public LicenseComponent()
        {
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            PRODUCT_VERSION = string.Format("{0}.{1}", version.Major, version.Minor);
        }
        public string GetIdentifier()
        {
            return licenseProxyComponent.GetIdentifier();
        }
        /// <summary>
        /// Returns a level only for the OK code. Every other code throws LicenseException, and any
        /// other failure inside, such as a connection or settings error, becomes a
        /// StarfaceConnectionException.
        /// </summary>
        public DatevClient.Service.License.Enum.LicenseVersion RequestStartup()
        {
            try
            {
                // Host and credentials are read from the settings on every call, so changed
                // settings take effect at the next request.
                licenseProxyComponent.SetHost(Properties.Settings.Default.StarfaceHost, Properties.Settings.Default.StarfaceLoginId, Properties.Settings.Default.StarfacePassword);
                var response = licenseProxyComponent.RequestStartup(PRODUCT_NO, PRODUCT_VERSION, string.Empty);

                DatevClient.Service.License.Enum.LicenseVersion licenseVersion;
                // The level depends only on whether the feature list holds an entry equal to
                // "FULL"; any other list, including an empty one, gives LIGHT.
                if (response.LicensedFeatures.Contains(DatevClient.Service.License.Enum.LicenseVersion.FULL.ToString()))
                    licenseVersion = DatevClient.Service.License.Enum.LicenseVersion.FULL;
                else
                    licenseVersion = DatevClient.Service.License.Enum.LicenseVersion.LIGHT;

                log.Info(string.Format("ResponseCode:{0} LicenseVersion:{1} ValidUntil:{2}", response.Code, licenseVersion, response.ValidUntil == null ? "Unlimited" : response.ValidUntil.ToString()));

                switch (response.Code)
                {
                    case ResponseCode.OK:
                        Properties.Settings.Default.LicenseVersion = licenseVersion.ToString();
                        Properties.Settings.Default.Save();
                        log.Info("Product licensed.");
                        ScheduleRefresh(); // Refresh every 10 min in a background thread

                        // Warn if the license will expire soon.
                        if (response.ValidUntil == null || response.ValidUntil > DateTime.Now.AddDays(WARNING_BEFORE_DAYS))
                            return licenseVersion;
                        // A licence with no end date never warns.
                        warningComponent.ShowExpirationWarning((DateTime) response.ValidUntil);
                        // Reached only when expiry is at most 14 days away: a license ending in 10
                        // days gets the warning, and the level is still returned, so a near expiry
                        // does not stop the service.
                        return licenseVersion;
                    case ResponseCode.LICENSE_EXPIRED:
                        warningComponent.ShowExpiredWarning((DateTime) response.ValidUntil);
                        break;
                    case ResponseCode.VERSION_NOT_LICENSED:
                        warningComponent.ShowVersionNotLicensedWarning(PRODUCT_VERSION, response.LicensedVersion);
                        break;
                    case ResponseCode.TAIL_TOO_OLD:
                        warningComponent.ShowProductVersionTooOld(PRODUCT_VERSION, response.StarfaceVersion);
                        break;
                    case ResponseCode.TAIL_TOO_NEW:
                        warningComponent.ShowProductVersionTooNew(PRODUCT_VERSION, response.StarfaceVersion);
                        break;
                    case ResponseCode.LICENSE_SERVER_RESPONSE:
                        warningComponent.ShowLicenseServerResponseWarning();
                        break;
                    case ResponseCode.LICENSE_SERVER_NOT_REACHABLE:
                        warningComponent.ShowServerNotReachableWarning();
                        break;
                    case ResponseCode.MAX_USERS_EXCEEDED:
                        // Both counts go through their text form into int, so they must print as
                        // plain whole numbers.
                        warningComponent.ShowMaxUsersExceeded(int.Parse(response.RequestedUsers.ToString()), int.Parse(response.LicensedUsers.ToString()));
                        break;
                    case ResponseCode.PRODUCT_NOT_CLOUD_READY:
                        warningComponent.ShowProductNotCloudReadyWarning();
                        break;
                    // Both license file codes show the same warning; only the not-found case also
                    // logs an error.
                    case ResponseCode.LICENSE_FILE_MISSING:
                        warningComponent.ShowNoLicenseFileWarning();
                        break;
                    case ResponseCode.LICENSE_FILE_NOT_FOUND:
                        log.Error("License file not found.");
                        warningComponent.ShowNoLicenseFileWarning();
                        break;
                    case ResponseCode.BAD_FEELING:
                        warningComponent.ShowBadFeelingWarning();
                        break;
                }
                // Every code except OK reaches this point after its warning, and so does a code
                // without a case, which shows no warning but still stops the timer and throws.
                log.Warn(string.Format("Product not licensed. Code:{0}", response.Code));
                // Stopping the timer keeps an earlier successful request from refreshing a license
                // that is now rejected.
                StopRefresh();
                throw new LicenseException(string.Format("Product not licensed. Code:{0}", response.Code));
            }
            catch (LicenseException e)
            {
                // Caught separately so the LicenseException thrown above leaves unwrapped instead
                // of being turned into a connection exception by the general catch.
                throw e;
            }
            catch (Exception)
            {
                throw new DatevClient.Service.Api.Exception.StarfaceConnectionException();
            }
        }
        /// <summary>
        /// Errors are ignored, so shutdown goes on even when the host cannot be reached.
        /// </summary>
        public void ReportShutdown()
        {
            try
            {
                StopRefresh();
                licenseProxyComponent.ReportShutdown(PRODUCT_NO);
            }
            catch (Exception) { }
        }

        // Refresh startup methods
        private void ScheduleRefresh()
        {
            // A timer left from an earlier successful request is stopped first.
            StopRefresh();
            // The interval is 600000 ms; System.Timers.Timer repeats by default and raises Elapsed
            // on a thread-pool thread.
            timer = new Timer(REFRESH_RATE);
            timer.Elapsed += RefreshRequest;
            timer.Start();
        }
        private void StopRefresh()
        {
            if (timer == null)
                return;
            // The handler is removed and the timer disposed so the dropped timer stops calling
            // RefreshRequest.
            timer.Elapsed -= RefreshRequest;
            timer.Dispose();
            timer = null;
        }
        /// <summary>
        /// Runs on the timer's thread; failures are only logged, so the timer keeps firing and the
        /// next interval tries again.
        /// </summary>
        private void RefreshRequest(Object sender, ElapsedEventArgs e)
        {
            try
            {
                licenseProxyComponent.RefreshStartup(PRODUCT_NO);
            }
            catch (Exception exception)
            {
                log.Error("Refreshing license request failed", exception);
            }
        }
    }
}
