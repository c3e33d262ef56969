/*
 * Owns the UCI connection to the STARFACE server. Connect stores the credentials, opens a proxy
 * through remote, registers this object and every subscribed handler type for events, and fetches
 * the global line config. A lost connection or a connection error tears this down and starts a
 * background Reconnect loop that retries with growing pauses until HandleConnect succeeds. Every
 * disconnect clears the call register of UciCallComponent, and connects and disconnects are
 * reported to the status handler on separate tasks. Fields are read and written under lockObj.
 */
using de.starface.integration.uci.java.v30.exceptions;
using de.starface.integration.uci.v30.client;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Exception;
using DatevClient.Starface.Api;
using Ninject;

namespace DatevClient.Service.Component
{
    internal class UciConnectionComponent : UciConnectionEvents
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Retry pauses in milliseconds: 3 s during the first minute of a reconnect, 10 s after one
        /// minute and 30 s after five minutes.
        /// </summary>
        private const int RECONNECT_PAUSE = 3000;
        private const int RECONNECT_PAUSE_AFTER_1MIN = 10000;
        private const int RECONNECT_PAUSE_AFTER_5MIN = 30000;

        private readonly object lockObj = new object();
        /// <summary>
        /// Handler types to resolve from Ninject and subscribe on every connect; each type is
        /// stored once.
        /// </summary>
        private readonly HashSet<object> subscribers = new HashSet<object>();

        [Inject]
        public IStarfaceRemote remote { private get; set; }
        [Inject]
        public UciCallComponent uciCallComponent { private get; set; }
        [Inject]
        public UciLineConfigComponent uciLineConfigComponent { private get; set; }
        [Inject]
        public IConnectionStatusEventHandler statusEventHandler { private get; set; }

        /// <summary>
        /// Null while disconnected; HandleDisconnect resets it.
        /// </summary>
        private UciProxy uciProxy;
        /// <summary>
        /// Kept so Reconnect can reuse the credentials of the last Connect call.
        /// </summary>
        private string host;
        private string login;
        private string passwd;
        /// <summary>
        /// Set when a reconnect loop starts and cleared by a successful HandleConnect; its value
        /// also drives the retry pause.
        /// </summary>
        private DateTime? reconnectSince;

        public void receiveConnectionState(bool connected)
        {
            lock (lockObj)
            {
                log.Info(String.Format("Received Connection State:{0}", connected));
                if (connected)
                {
                    HandleConnect();
                }
                else
                {
                    log.Warn("UCI connection reset occured.");
                    // The proxy is disconnected before cleanup, then a reconnect loop is started
                    // unless one is already running.
                    uciProxy.disconnect();
                    HandleDisconnect();
                    if (!reconnectSince.HasValue)
                    {
                        reconnectSince = DateTime.Now;
                        // Reconnect waits out its pause without holding lockObj and takes the lock
                        // only for the attempt itself.
                        new Task(() => { Reconnect(RECONNECT_PAUSE); }).Start();
                    }
                }
            }
        }

        public void receiveConnectionError(UcpConnectionFailedException e)
        {
            lock (lockObj)
            {
                log.Warn("UCI connection error occured.", e);
                HandleDisconnect();
                // A connection error cleans up without calling disconnect on the proxy, then
                // starts the same reconnect loop once.
                if (!reconnectSince.HasValue)
                {
                    reconnectSince = DateTime.Now;
                    new Task(() => { Reconnect(RECONNECT_PAUSE); }).Start();
                }
            }
        }

        public void Connect(string host, string login, string passwd)
        {
            lock (lockObj)
            {
                this.host = host;
                this.login = login;
                this.passwd = passwd;

                log.Info(String.Format("Try connecting to STARFACE {0}...", host));
                try
                {
                    // A missing host or login fails before any network call, while an empty
                    // password is allowed.
                    if (String.IsNullOrEmpty(host) || String.IsNullOrEmpty(login))
                    {
                        var message = "Could not connect to STARFACE. No credentials supplied.";
                        log.Warn(message);
                        throw new UciException(message);
                    }
                    uciProxy = remote.Connect(host, login, passwd);
                    // HandleConnect handles its own subscription errors, so Connect throws only
                    // for missing credentials or a UciException from remote.Connect, after
                    // cleaning up.
                    HandleConnect();
                }
                catch (UciException e)
                {
                    log.Warn(String.Format("Could not connect to STARFACE {0}.", host));
                    HandleDisconnect();
                    throw (e);
                }
            }
        }

        public void Disconnect()
        {
            lock (lockObj)
            {
                // Does nothing when there is no live proxy.
                if (!Connected()) return;
                log.Info("Disconnect from STARFACE...");
                HandleDisconnect();
                // A reconnect after a loss subscribes what was subscribed before; after a
                // disconnect by the user every Subscribe call must be repeated before the next
                // connect, or no events will be received.
                subscribers.Clear();
            }
        }

        public void Shutdown()
        {
            lock (lockObj)
            {
                if (!Connected()) return;
                log.Info("Disconnect from STARFACE...");
                // Works like Disconnect but does not notify the status handler.
                HandleDisconnect(false);
                subscribers.Clear();
            }
        }

        public Boolean Connected()
        {
            lock (lockObj)
            {
                return uciProxy != null && uciProxy.getConnectionState();
            }
        }

        /// <summary>
        /// A type takes effect at the next HandleConnect; subscribing while connected does not
        /// register the handler right away.
        /// </summary>
        public void Subscribe(Type type)
        {
            lock (lockObj)
            {
                subscribers.Add(type);
            }
        }

        private async void Reconnect(int delayMillis)
        {
            await Task.Delay(delayMillis);

            lock (lockObj)
            {
                // Stops if the loop was ended meanwhile, for example by a successful connect
                // through receiveConnectionState.
                if (!reconnectSince.HasValue) return;

                log.Info(String.Format("Try reconnecting to STARFACE {0}...", host));
                try
                {
                    uciProxy = remote.Connect(host, login, passwd);
                    HandleConnect();
                    // HandleConnect clears reconnectSince only once it has subscribed and fetched
                    // the line config; a failure there is retried like a failed connect.
                    if (reconnectSince.HasValue) throw new UciException("Could not subscribe to UCI events.");
                }
                catch (UciException)
                {
                    log.Warn(String.Format("Could not connect to STARFACE {0}.", host));
                    HandleDisconnect();
                    if (!reconnectSince.HasValue) return;

                    DateTime now = DateTime.Now;
                    // The pause grows with the time since the first loss: a failure 2.5 minutes in
                    // is past the one-minute mark but not the five-minute one, so the next try
                    // waits RECONNECT_PAUSE_AFTER_1MIN.
                    if (DateTime.Compare(reconnectSince.Value.AddMinutes(5), now) < 0)
                    {
                        new Task(() => { Reconnect(RECONNECT_PAUSE_AFTER_5MIN); }).Start();
                    }
                    else if (DateTime.Compare(reconnectSince.Value.AddMinutes(1), now) < 0)
                    {
                        new Task(() => { Reconnect(RECONNECT_PAUSE_AFTER_1MIN); }).Start();
                    }
                    else
                    {
                        new Task(() => { Reconnect(RECONNECT_PAUSE); }).Start();
                    }
                }
            }
        }

        /// <summary>
        /// Subscribing comes before fetching the line config; if either throws a UciException, the
        /// connection is torn down and reconnectSince stays set.
        /// </summary>
        private void HandleConnect()
        {
            try
            {
                // receive uci events
                SubscribeEventHandlers();
                // fetch line config
                uciLineConfigComponent.FetchGlobalLineConfig();
                // reset flag
                reconnectSince = null;
                // notify statusEventHandler
                new Task(() => { statusEventHandler.HandleConnect(); }).Start();

                log.Info(String.Format("Connected to STARFACE {0}.", host));
            }
            catch (UciException e)
            {
                log.Warn("Could not subscribe to UCI events. Disconnect.", e);
                HandleDisconnect();
            }
        }

        private void HandleDisconnect()
        {
            HandleDisconnect(true);
        }
        private void HandleDisconnect(bool handleStatus)
        {
            try
            {
                // The finally block sends the status report, clears the register and resets the
                // proxy even if unsubscribing or disconnecting throws; that exception still
                // propagates.
                UnsubscribeEventHandlers();
                remote.Disconnect();
            }
            finally
            {
                if (handleStatus) new Task(() => { statusEventHandler.HandleDisconnect(); }).Start();
                uciCallComponent.ClearCallStates();
                uciProxy = null;
            }
        }

        private void SubscribeEventHandlers()
        {
            // Each type is resolved to an instance through the Ninject kernel and subscribed
            // asynchronously on the current proxy.
            var kernel = Ninjector.GetKernel();

            // connection status updates
            uciProxy.addConnectionEventListener(this);

            // send notifications about call states and task requests
            foreach (Type type in subscribers)
            {
                uciProxy.subscribeEventsAsync(kernel.Get(type), type);
            }
        }

        private void UnsubscribeEventHandlers()
        {
            // Cleanup can run several times in a row, and without a proxy there is nothing to
            // unsubscribe.
            if (uciProxy == null) return;

            var kernel = Ninjector.GetKernel();

            // connection status updates
            uciProxy.removeConnectionEventListener(this);

            // send notifications about call states and task requests
            foreach (Type type in subscribers)
            {
                uciProxy.unsubscibeEvents(kernel.Get(type), type);
            }
        }
    }
}
