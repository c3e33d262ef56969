/*
 * Keeps at most one UCI proxy behind a reader-writer lock. Connect builds an XMPP transport with a
 * fresh client identifier, connects, and stores the proxy. Disconnect clears it, and GetUciProxy
 * returns whatever is stored, which may be null. Connect and Disconnect both hold the write lock
 * while calling the shared teardown helper.
 */
using de.starface.integration.uci.v30.client;
using de.starface.integration.uci.v30.client.transport;
using de.starface.integration.uci.v30.client.transport.xmpp;
using DatevClient.Starface.Api;
using log4net;
using System;
using System.Reflection;
using System.Threading;

namespace DatevClient.Starface.Bean
{
    internal class StarfaceRemote: IStarfaceRemote
    {
        /// <summary>
        /// The {0} slot receives a new GUID on every connect, so each connection announces a
        /// distinct identifier.
        /// </summary>
        private const string CLIENT_IDENTIFIER = "STARFACE-DATEV-Client_{0}";
        private const short XMPP_PORT = 5222;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog log = LogManager
            .GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards uciProxy: readers may fetch it in parallel while Connect and Disconnect replace
        /// or clear it exclusively.
        /// </summary>
        private readonly ReaderWriterLockSlim uciProxyLock = new ReaderWriterLockSlim();

        private UciProxy uciProxy = null;

        public UciProxy Connect(string host, string loginId, string passwd)
        {
            uciProxyLock.EnterWriteLock();
            try
            {
                // if previously connected then disconnect otherwise a new
                // connection cannot be established
                DisconnectImpl();

                var clientIdentifier = string.Format(CLIENT_IDENTIFIER, Guid.NewGuid());
                log.Info($"Connecting as {clientIdentifier}");
                var proxyFactory = UciProxyFactory.createWithTransportFactory(
                    new XmppUcpTransportFactory(clientIdentifier, host, XMPP_PORT, true));
                // The field is assigned only after connect() succeeds, so a failed connect leaves
                // no unconnected proxy behind.
                var connectingProxy = proxyFactory.createUciProxy(loginId, passwd);
                connectingProxy.connect();
                uciProxy = connectingProxy;
                log.Info($"Connected as {clientIdentifier}");

                // If connect() throws, the exception propagates after the lock is released and the
                // field stays null, because the earlier teardown already cleared it.
                return uciProxy;
            }
            finally
            {
                uciProxyLock.ExitWriteLock();
            }
        }

        public void Disconnect()
        {
            uciProxyLock.EnterWriteLock();
            try
            {
                DisconnectImpl();
            }
            finally 
            {
                uciProxyLock.ExitWriteLock();
            }
        }

        public UciProxy GetUciProxy()
        {
            uciProxyLock.EnterReadLock();
            try
            { 
                // Returns null before the first successful Connect, after Disconnect, or after a
                // failed Connect.
                return uciProxy;
            }
            finally
            {
                uciProxyLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Callers must already hold the write lock; the helper takes no lock itself, since
        /// ReaderWriterLockSlim's default policy rejects re-entering a held lock.
        /// </summary>
        private void DisconnectImpl()
        {
            // Only a proxy reporting itself connected is disconnected; any proxy is cleared.
            if (uciProxy != null && uciProxy.getConnectionState()) 
            {
                uciProxy.disconnect();
            }
            uciProxy = null;
        }
    }
}
