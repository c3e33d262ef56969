// Stand-in for the phone system's UCI client proxy (outside code that cannot be had here): a plain
// phone system that lets the client's service layer run. Connecting succeeds for any host and
// login. A placed call is reported to the subscribed call-event handlers as an outgoing call with
// the dialled number, and hanging it up reports HANGUP. The line prefix and country code it
// reports come from the environment variables UCI_LINE_PREFIX and UCI_COUNTRY_CODE.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using de.starface.integration.uci.java.v30.exceptions;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.messages.requests;
using de.starface.integration.uci.java.v30.types;
using de.starface.integration.uci.java.v30.values;
using de.starface.integration.uci.v30.client.transport;

namespace de.starface.integration.uci.v30.client
{
    public class UciProxyFactory
    {
        private readonly UcpTransportFactory transportFactory;

        private UciProxyFactory(UcpTransportFactory transportFactory)
        {
            this.transportFactory = transportFactory;
        }

        public static UciProxyFactory createWithTransportFactory(UcpTransportFactory transportFactory)
        {
            return new UciProxyFactory(transportFactory);
        }

        public UciProxy createUciProxy(string loginId, string password)
        {
            return new UciProxy(transportFactory.getHost(), loginId);
        }
    }

    public class UciProxy : UciCallRequests, UciPhoneRequests, UciSystemRequests
    {
        private readonly object lockObj = new object();
        private readonly string host;
        private readonly string loginId;
        private readonly List<UciConnectionEvents> connectionListeners = new List<UciConnectionEvents>();
        private readonly List<Tuple<object, Type>> subscriptions = new List<Tuple<object, Type>>();
        private readonly Dictionary<string, Call> placedCalls = new Dictionary<string, Call>();
        private bool connected;

        public UciProxy(string host, string loginId)
        {
            this.host = host;
            this.loginId = loginId;
        }

        public void connect()
        {
            if (string.IsNullOrEmpty(host)) throw new UcpConnectionFailedException("No host given.");
            lock (lockObj) connected = true;
        }

        public void disconnect()
        {
            lock (lockObj) connected = false;
        }

        public bool getConnectionState()
        {
            lock (lockObj) return connected;
        }

        /// <summary>
        /// Connection listeners are kept but never called in this stub, so no change of connection
        /// state and no connection error ever reaches them, unlike in the library.
        /// </summary>
        public void addConnectionEventListener(UciConnectionEvents listener)
        {
            lock (lockObj) connectionListeners.Add(listener);
        }

        public void removeConnectionEventListener(UciConnectionEvents listener)
        {
            lock (lockObj) connectionListeners.Remove(listener);
        }

        /// <summary>
        /// Subscriptions are only recorded. This stub raises events only for UciCallEvents
        /// handlers, from placed and hung-up calls, so user-state and system-event handlers never
        /// get anything, whereas the library passes the phone system's events on to them.
        /// </summary>
        public void subscribeEventsAsync(object handler, Type type)
        {
            lock (lockObj) subscriptions.Add(Tuple.Create(handler, type));
        }

        public void unsubscibeEvents(object handler, Type type)
        {
            lock (lockObj) subscriptions.RemoveAll(s => s.Item1 == handler && s.Item2 == type);
        }

        public object getRequests(Type type)
        {
            if (!type.IsInstanceOfType(this)) throw new UciException($"No requests of type {type.Name}.");
            return this;
        }

        public string getPrimaryPhoneId()
        {
            return $"phone-{loginId}";
        }

        public GlobalLineConfiguration getGlobalLineConfiguration()
        {
            return new GlobalLineConfiguration(
                Environment.GetEnvironmentVariable("UCI_LINE_PREFIX") ?? "",
                Environment.GetEnvironmentVariable("UCI_COUNTRY_CODE") ?? "");
        }

        public string placeCallWithPhone(string number, string phoneId, string callerIdNumber)
        {
            var call = new Call(Guid.NewGuid().ToString(), UciCallState.OUTGOING, true, loginId, loginId,
                number, "", Now(), new Date(0), 0);
            lock (lockObj) placedCalls[call.getId()] = call;
            Report(call);
            return call.getId();
        }

        public void hangupCall(string callId)
        {
            Call call;
            lock (lockObj)
            {
                if (!placedCalls.TryGetValue(callId, out call)) throw new UciException($"No call {callId}.");
                placedCalls.Remove(callId);
            }
            Report(new Call(callId, UciCallState.HANGUP, true, call.getCallerNumber(), call.getCallerName(),
                call.getCalledNumber(), call.getCalledName(), call.getTimestamp(), call.getConnectedTimestamp(),
                Now().getTime() - call.getTimestamp().getTime()));
        }

        private static Date Now()
        {
            return new Date((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        private void Report(Call call)
        {
            List<UciCallEvents> handlers;
            lock (lockObj)
                handlers = subscriptions.Where(s => s.Item2 == typeof(UciCallEvents)).Select(s => (UciCallEvents)s.Item1).ToList();
            Task.Run(() => handlers.ForEach(h => h.receiveCallState(call)));
        }
    }
}
