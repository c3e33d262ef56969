// Stand-in for the phone system's UCI client library (outside code that cannot be had here): the
// exceptions, value types, event and request interfaces that the client's service layer calls.
// UciProxy.cs holds the proxy that plays the phone system.
using System;

namespace de.starface.integration.uci.java.v30.exceptions
{
    public class UciException : Exception
    {
        public UciException(string message) : base(message) { }
    }

    public class UcpConnectionFailedException : UciException
    {
        public UcpConnectionFailedException(string message) : base(message) { }
    }
}

namespace de.starface.integration.uci.java.v30.values
{
    public enum TelephonyState { AVAILABLE, QUEUE_PAUSE, RINGING, ACTIVE, UNAVAILABLE }

    /// <summary>The phone system's call states (named so apart from the client's own CallState).</summary>
    public enum UciCallState { OUTGOING, INCOMING, RINGING, RINGBACK, CONNECTED, HANGUP, PARKED }
}

namespace de.starface.integration.uci.java.v30.types
{
    using de.starface.integration.uci.java.v30.values;

    /// <summary>A point in time as milliseconds since 1970-01-01 UTC.</summary>
    public class Date
    {
        private readonly long time;

        public Date(long time) { this.time = time; }

        public long getTime() { return time; }
    }

    public class Call
    {
        private readonly string id;
        private readonly UciCallState state;
        private readonly bool caller;
        private readonly bool groupCall;
        private readonly string callerNumber, callerName, calledNumber, calledName;
        private readonly Date timestamp, connectedTimestamp;
        private readonly long duration;

        public Call(string id, UciCallState state, bool caller, string callerNumber, string callerName,
            string calledNumber, string calledName, Date timestamp, Date connectedTimestamp, long duration, bool groupCall = false)
        {
            this.id = id;
            this.state = state;
            this.caller = caller;
            this.callerNumber = callerNumber;
            this.callerName = callerName;
            this.calledNumber = calledNumber;
            this.calledName = calledName;
            this.timestamp = timestamp;
            this.connectedTimestamp = connectedTimestamp;
            this.duration = duration;
            this.groupCall = groupCall;
        }

        public string getId() { return id; }
        public UciCallState getState() { return state; }
        public bool isCaller() { return caller; }
        public bool isGroupCall() { return groupCall; }
        public string getCallerNumber() { return callerNumber; }
        public string getCallerName() { return callerName; }
        public string getCalledNumber() { return calledNumber; }
        public string getCalledName() { return calledName; }
        public Date getTimestamp() { return timestamp; }
        public Date getConnectedTimestamp() { return connectedTimestamp; }
        public long getDuration() { return duration; }
    }

    public class CallIdChanges
    {
        private readonly string oldId, newId;

        public CallIdChanges(string oldId, string newId)
        {
            this.oldId = oldId;
            this.newId = newId;
        }

        public string getOldId() { return oldId; }
        public string getNewId() { return newId; }
    }

    public class GlobalLineConfiguration
    {
        private readonly string externalPrefix, countryCode;

        public GlobalLineConfiguration(string externalPrefix, string countryCode)
        {
            this.externalPrefix = externalPrefix;
            this.countryCode = countryCode;
        }

        public string getExternalPrefix() { return externalPrefix; }
        public string getCountryCode() { return countryCode; }
    }

    public class UserState
    {
        private readonly TelephonyState telephonyState;

        public UserState(TelephonyState telephonyState) { this.telephonyState = telephonyState; }

        public TelephonyState getTelephonyState() { return telephonyState; }
    }

    public class MessageWaitingIndicationInfo
    {
    }
}

namespace de.starface.integration.uci.java.v30.messages.events
{
    using de.starface.integration.uci.java.v30.types;

    public interface UciCallEvents
    {
        void receiveCallState(Call call);
        void newMessageWaitingIndicationEvent(MessageWaitingIndicationInfo mwiInfo);
        void callChangesIdEvent(CallIdChanges callIdChanges);
    }

    public interface UciUserStateEvents
    {
        void userStateChanged(UserState userState);
    }

    public interface UciSystemEvents
    {
        void receiveGlobalLineConfigChange(GlobalLineConfiguration glc);
    }
}

namespace de.starface.integration.uci.java.v30.messages.requests
{
    using de.starface.integration.uci.java.v30.types;

    public interface UciCallRequests
    {
        string placeCallWithPhone(string number, string phoneId, string callerIdNumber);
        void hangupCall(string callId);
    }

    public interface UciPhoneRequests
    {
        string getPrimaryPhoneId();
    }

    public interface UciSystemRequests
    {
        GlobalLineConfiguration getGlobalLineConfiguration();
    }
}

namespace de.starface.integration.uci.v30.client
{
    using de.starface.integration.uci.java.v30.exceptions;

    public interface UciConnectionEvents
    {
        void receiveConnectionState(bool connected);
        void receiveConnectionError(UcpConnectionFailedException e);
    }
}

namespace de.starface.integration.uci.v30.client.transport
{
    public interface UcpTransportFactory
    {
        string getHost();
    }
}

namespace de.starface.integration.uci.v30.client.transport.xmpp
{
    public class XmppUcpTransportFactory : UcpTransportFactory
    {
        private readonly string host;

        /// <summary>
        /// This stub keeps only the host and ignores the client identifier, port and secure flag,
        /// which the library's XMPP transport uses to open its connection.
        /// </summary>
        public XmppUcpTransportFactory(string clientIdentifier, string host, short port, bool secure)
        {
            this.host = host;
        }

        public string getHost() { return host; }
    }
}
