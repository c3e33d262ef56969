/*
 * Wraps the phone system connection, call and licence components behind one service. Connect asks
 * the licence component for the startup level, registers event subscriptions, then logs in with
 * host, login id and password from the stored settings. Disconnect and Shutdown each close the
 * connection on a new task and then report the licence shutdown. Placing and hanging up calls
 * passes straight through to the call component.
 */
using de.starface.integration.uci.java.v30.messages.events;

using DatevClient.Service.Api;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Component;
using DatevClient.Service.License;
using DatevClient.Service.License.Enum;
using DatevClient.Service.Properties;

using log4net;

using Ninject;

using System;
using System.Reflection;
using System.Threading.Tasks;

namespace DatevClient.Service.Bean
{
    /// <summary>
    /// Phone system facade; the subscriptions made depend on the licence level.
    /// </summary>
    internal class StarfaceService : IStarfaceService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [Inject]
        public UciConnectionComponent uciConnectionComponent { private get; set; }

        [Inject]
        public UciCallComponent uciCallComponent { private get; set; }

        [Inject]
        public LicenseComponent licenseComponent { private get; set; }

        public void Connect()
        {
            // An existing connection returns early, so no second licence request or duplicate
            // subscriptions are made.
            if (Connected())
            {
                return;
            }

            try
            {
                // Call events are subscribed only with a FULL licence; user state and system
                // events always.
                LicenseVersion licenseVersion = licenseComponent.RequestStartup();

                if (LicenseVersion.FULL.Equals(licenseVersion))
                {
                    uciConnectionComponent.Subscribe(typeof(UciCallEvents));
                }
                uciConnectionComponent.Subscribe(typeof(UciUserStateEvents));
                uciConnectionComponent.Subscribe(typeof(UciSystemEvents));
                // Credentials are read from the user settings, which ConfigurationService may have
                // copied over from a former version directory at startup.
                uciConnectionComponent.Connect(Settings.Default.StarfaceHost, Settings.Default.StarfaceLoginId, Settings.Default.StarfacePassword);
            }
            catch (StarfaceConnectionException e)
            {
                log.Warn("Could not connect to STARFACE. Wrong credentials or password? STARFACE and license module running?");
                // Connection failures are rethrown so the caller can react; all other errors are
                // swallowed.
                throw (e);
            }
            catch (Exception)
            {
            }
        }

        public void Disconnect()
        {
            // Fire-and-forget; unlike Shutdown, the caller cannot wait for it.
            Task task = new Task(() =>
            {
                // The connection is checked inside the task, so the state is read when the task
                // runs, not when Disconnect is called.
                if (!uciConnectionComponent.Connected())
                {
                    return;
                }
                uciConnectionComponent.Disconnect();
                licenseComponent.ReportShutdown();
            });
            task.Start();
        }

        public Task Shutdown()
        {
            Task task = new Task(() =>
            {
                if (!uciConnectionComponent.Connected())
                {
                    return;
                }
                uciConnectionComponent.Shutdown();
                // The licence shutdown is reported only if a connection existed.
                licenseComponent.ReportShutdown();
            });
            task.Start();
            return task;
        }

        public bool Connected()
        {
            // Connect, Disconnect and Shutdown use this same connection check to decide whether to
            // act.
            return uciConnectionComponent.Connected();
        }

        public string PlaceCall(string destinationNumber)
        {
            return uciCallComponent.PlaceCall(destinationNumber);
        }

        public bool HangupCall(string callId)
        {
            return uciCallComponent.HangupCall(callId);
        }
    }
}
