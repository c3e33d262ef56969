/*
 * Runs the client's start and stop sequence. Startup announces itself to the license proxy and the
 * event handler, and exits through the error handler when the DATEV phone library is missing. It
 * then either loads SDD contacts or just waits, so the splash screen shows for three seconds,
 * registers the CTI object and finally connects to Starface on a background task. Shutdown undoes
 * this in reverse order and notifies the handler last.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using DatevClient.Service.Api;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Properties;

using log4net;

using Ninject;

namespace DatevClient.Service.Bean
{
    internal class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Startup sleeps so that the SDD step lasts at least this long.
        /// </summary>
        private const int SPLASH_TIME_SECS = 3;

        [Inject]
        public IApplicationEventHandler applicationEventHandler { private get; set; }

        [Inject]
        public IStarfaceService starfaceService { private get; set; }

        [Inject]
        public IDatevCtiService datevCtiService { private get; set; }
        
        [Inject]
        public DatevSddComponent datevSddComponent { private get; set; }

        [Inject]
        public IErrorHandler errorHandler { private get; set; }

        [Inject]
        public LicenseProxyClient.Api.LicenseProxyComponent licenseProxyComponent { private get; set; }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Startup()
        {
            // Both casts need the concrete LicenseProxyComponentBean; any other injected
            // implementation throws InvalidCastException.
            log.Info($"Starting up DATEV Client {GetVersionString()} for {((LicenseProxyClient.Bean.LicenseProxyComponentBean)licenseProxyComponent).GetIdentifier()}...");
            ((LicenseProxyClient.Bean.LicenseProxyComponentBean)licenseProxyComponent).SetInstance("DATEV Client");

            applicationEventHandler.ApplicationStartup();

            if (!datevCtiService.IsDatevPhoneBasicInstalled())
            {
                log.Error("The needed software \"DATEV Telefonie Basis\" could not be found. Exit.");
                errorHandler.ShowAndExit(Error.DATEV_NOT_INSTALLED, 1);
            }

            if (!datevSddComponent.IsDatevSddInstalled())
            {
                log.Warn("DATEV SDD could not be found. Continue.");
                Thread.Sleep(SPLASH_TIME_SECS * 1000);
            }
            else
            {
                Stopwatch watch = new Stopwatch();
                watch.Start();
                datevSddComponent.FetchContacts();
                watch.Stop();

                // Only the contact fetch is timed: a 1200 ms fetch leaves 3000 - 1200 = 1800 ms of
                // sleep, and a fetch of 3000 ms or more skips the sleep.
                double remainingTimeBeforeSplashScreenCloses = TimeSpan.FromSeconds(SPLASH_TIME_SECS).TotalMilliseconds - watch.Elapsed.TotalMilliseconds;
                if (remainingTimeBeforeSplashScreenCloses > 0)
                {
                    log.Debug($"Waiting {remainingTimeBeforeSplashScreenCloses} milliseconds to close splash screen.");
                    Thread.Sleep(Convert.ToInt32(remainingTimeBeforeSplashScreenCloses));
                }
            }

            datevCtiService.Connect();

            applicationEventHandler.ApplicationRunning();

            log.Info("Running...");

            // The Starface connection runs off the calling thread, so Startup returns at once; a
            // StarfaceConnectionException sends the handler back to ApplicationInit, and other
            // exceptions are not caught here.
            var connectStarface = new Task(() =>
            {
                try
                {
                    starfaceService.Connect();
                }
                catch (StarfaceConnectionException)
                {
                    applicationEventHandler.ApplicationInit();
                }
            });

            connectStarface.Start();
        }

        public void Shutdown()
        {
            datevCtiService.Disconnect();
            // Wait gives up after ten seconds and returns false, so shutdown carries on even if
            // Starface has not finished.
            starfaceService.Shutdown().Wait(10000);
            applicationEventHandler.ApplicationShutdown();

            log.Info("Bye!");
        }

        public string GetVersionString()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            if (version.Revision > 0)
            {
                return string.Format("v{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
            }
            else if (version.Build > 0)
            {
                return string.Format("v{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            else
            {
                return string.Format("v{0}.{1}", version.Major, version.Minor);
            }
        }
    }

}
