/*
 * Builds a snapshot of one UCI Call when constructed: its id, state, direction, internal and group
 * flags, local start, connect and end times, and both numbers with a line prefix stripped. Most
 * fields are readonly and fixed by the constructor, while Id, State, EndTime and the local times
 * stay settable for code that tracks the call. Equality and hashing use only Id, State,
 * IsStateOutgoing and the two numbers, so two snapshots of a call that differ only in names or
 * times count as equal.
 */
using de.starface.integration.uci.java.v30.types;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DatevClient.Service.Api.Model
{
    public class CallEvent
    {
        /// <summary>
        /// A single ASCII letter anywhere in a number is enough for a match (see IsInternalPhone).
        /// </summary>
        private const string LETTER_REGEX = "[A-Za-z]";

        /// <summary>
        /// Not set by the constructor, so it stays Guid.Empty until assigned.
        /// </summary>
        public Guid Id { get; set; }

        public Guid UciId { get; set; }

        public CallState State { get; set; }

        public readonly bool IsCaller;

        public readonly bool IsInternal;

        public readonly bool IsGroupCall;

        public readonly bool IsStateOutgoing;

        public readonly DateTime StartTime;

        public readonly DateTime ConnectTime;

        public DateTime EndTime { get; set; }

        /// <summary>
        /// Neither local time is set by the constructor; both keep the default value until
        /// assigned.
        /// </summary>
        public DateTime LocalStartTime { get; set; }

        public DateTime LocalConnectTime { get; set; }

        public readonly string CallerNumber;

        public readonly string CallerName;

        public readonly string CalledNumber;

        public readonly string CalledName;

        public CallEvent(Call call, string linePrefix)
        {
            // Guid.Parse throws FormatException if the call id is not a GUID string.
            UciId = Guid.Parse(call.getId());

            string stateString = call.getState().ToString();
            // OUTGOING is stored as RINGBACK with IsStateOutgoing set; any other state name must
            // match a CallState member or Enum.Parse throws.
            if ("OUTGOING".Equals(stateString))
            {
                IsStateOutgoing = true;
                State = CallState.RINGBACK;
            }
            else
            {
                IsStateOutgoing = false;
                State = (CallState)Enum.Parse(typeof(CallState), stateString);
            }

            IsCaller = bool.Parse(call.isCaller().ToString());
            if (IsCaller)
            {
                // Outgoing calls are internal when the dialled number has fewer than five
                // characters: "123" is internal, "0301234" is not.
                IsInternal = call.getCalledNumber().Length < 5;
            }
            else
            {
                if ("0".Equals(call.getCallerNumber()))
                {
                    // Note: Some providers use 0 as phone number for private numbers.
                    // This is not internal => false
                    IsInternal = false;
                }
                else
                {
                    // Numbers shorter than five characters or containing a letter are internal, so
                    // "12" and "ab12345" both qualify.
                    IsInternal = call.getCallerNumber().Length < 5 || IsInternalPhone(call.getCallerNumber());
                }
            }

            IsGroupCall = bool.Parse(call.isGroupCall().ToString());

            // The epoch DateTime has unspecified kind, which ToLocalTime treats as UTC, so the
            // millisecond timestamp ends up in local time.
            DateTime dt = new DateTime(1970, 1, 1);
            dt = dt.AddMilliseconds(call.getTimestamp().getTime());
            StartTime = dt.ToLocalTime();

            dt = new DateTime(1970, 1, 1);
            dt = dt.AddMilliseconds(call.getConnectedTimestamp().getTime());
            ConnectTime = dt.ToLocalTime();

            // Only hung-up calls get an end time, computed as connect time plus the duration in
            // milliseconds; other states get DateTime.MinValue.
            if (CallState.HANGUP.Equals(State))
            {
                dt = ConnectTime.AddMilliseconds(call.getDuration());
                EndTime = dt.ToLocalTime();
            }
            else
            {
                EndTime = DateTime.MinValue;
            }

            CallerNumber = RemoveLinePrefix(call.getCallerNumber(), linePrefix);
            CallerName = call.getCallerName();
            CalledNumber = RemoveLinePrefix(call.getCalledNumber(), linePrefix);
            CalledName = call.getCalledName();
        }

        public static bool IsInternalPhone(string number)
        {
            return Regex.IsMatch(number, LETTER_REGEX);
        }

        private string RemoveLinePrefix(string number, string linePrefix)
        {
            if (number == null)
            {
                return null;
            }

            // The prefix is removed only from numbers longer than four characters, e.g. "00301234"
            // with prefix "0" gives "0301234".
            if (!string.IsNullOrWhiteSpace(linePrefix) && number.Length > 4 && number.StartsWith(linePrefix))
            {
                return number.Substring(linePrefix.Length);
            }
            return number;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("CallEvent(");
            builder.Append($"id:{Id} ");
            builder.Append($"uciId:{UciId} ");
            builder.Append($"state:{State} ");
            builder.Append($"isCaller:{IsCaller} ");
            builder.Append($"isInternal:{IsInternal} ");
            builder.Append($"isGroupCall:{IsGroupCall} ");
            builder.Append($"starttime:{StartTime} ");
            builder.Append($"endtime:{EndTime} ");
            builder.Append($"callerNo:{CallerNumber} ");
            builder.Append($"callerName:{CallerName} ");
            builder.Append($"calledNo:{CalledNumber} ");
            builder.Append($"calledName:{CalledName}");
            builder.Append(")");

            return builder.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            // Equality is by Id, State, IsStateOutgoing and both numbers, so names and times do
            // not affect it.
            CallEvent other = (CallEvent)obj;
            return Id == other.Id && State == other.State && IsStateOutgoing == other.IsStateOutgoing
                && CallerNumber == other.CallerNumber && CalledNumber == other.CalledNumber;
        }

        /// <summary>
        /// Uses the same five members as Equals; because Id and State are settable, changing them
        /// while the event sits in a hash-based collection changes its hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 86242195;
            hashCode = hashCode * -1521134295 + EqualityComparer<Guid>.Default.GetHashCode(Id);
            hashCode = hashCode * -1521134295 + State.GetHashCode();
            hashCode = hashCode * -1521134295 + IsStateOutgoing.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CallerNumber);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CalledNumber);
            return hashCode;
        }
    }
}
