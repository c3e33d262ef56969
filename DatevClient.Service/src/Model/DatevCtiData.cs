/*
 * Holds the data of one call in a form exposed to COM through the IDatevCtiData interface, with
 * string fields starting empty rather than null. Equals and GetHashCode work on the field values
 * rather than on object identity, so two separate objects with matching values count as the same
 * call, and ToString writes every field into one log line.
 */
using Datev.Cti.Buddylib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DatevClient.Service.Model
{
    /// <summary>
    /// ClassInterfaceType.None gives COM clients no generated class interface, so they reach the
    /// members only through IDatevCtiData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DatevCtiData : IDatevCtiData
    {
        /// <summary>
        /// Id of the call
        /// </summary>
        public string CallID { get; set; }

        /// <summary>
        /// For performing updates on calls 
        /// </summary>
        public string SyncID { get; set; }

        /// <summary>
        /// Direction: in or out
        /// </summary>
        public ENUM_DIRECTION Direction { get; set; }

        /// <summary>
        /// Beginning time of the call
        /// </summary>
        public DateTime Begin { get; set; }

        /// <summary>
        /// End time of the call
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// State of the call
        /// </summary>
        public ENUM_CALLSTATE CallState { get; set; }

        /// <summary>
        /// The called/calling name
        /// </summary>
        public string Adressatenname { get; set; }

        /// <summary>
        /// The called/calling unit id
        /// </summary>
        public string AdressatenId { get; set; }

        /// <summary>
        /// Source of the called and own looked up  Vorgang to call
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// Number called or called from
        /// </summary>
        public string CalledNumber { get; set; }

        /// <summary>
        /// String Note
        /// </summary>
        public string Note { get; set; }


        /// <summary>
        /// Every string starts empty and both times at DateTime.MinValue, so a fresh object holds
        /// no nulls and its unset times show as the minimum date; the state starts as offered and
        /// the direction as unknown.
        /// </summary>
        public DatevCtiData()
            : base()
        {
            this.CallID = string.Empty;
            this.SyncID = string.Empty;

            this.Direction = ENUM_DIRECTION.eDirUnknown;
            this.Begin = DateTime.MinValue;
            this.End = DateTime.MinValue;
            this.CallState = ENUM_CALLSTATE.eCSOffered;
            this.Adressatenname = string.Empty;

            this.AdressatenId = string.Empty;
            this.DataSource = string.Empty;
            this.CalledNumber = string.Empty;
            this.Note = string.Empty;
        }

        public override bool Equals(object obj)
        {
            // Comparing exact runtime types means an instance of a derived class never equals a
            // plain DatevCtiData, even with the same values.
            if (obj == null || GetType() != obj.GetType())
                return false;

            // Equality is decided by all eleven fields. Any field added to the class must also go
            // here and into GetHashCode.
            DatevCtiData other = (DatevCtiData)obj;
            // Strings compare by value with ordinal rules, and the times compare by ticks only, so
            // two times with equal ticks but a different Kind still count as equal.
            return CallID == other.CallID && SyncID == other.SyncID && Direction == other.Direction
                && Begin == other.Begin && End == other.End && CallState == other.CallState
                && Adressatenname == other.Adressatenname && AdressatenId == other.AdressatenId
                && DataSource == other.DataSource && CalledNumber == other.CalledNumber && Note == other.Note;
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running value by a fixed odd factor and adds one field's
            // hash, so field order changes the result; the sum wraps on overflow under default
            // unchecked arithmetic, and a null string hashes as 0 instead of throwing.
            var hashCode = 874406771;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CallID);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SyncID);
            hashCode = hashCode * -1521134295 + Direction.GetHashCode();
            hashCode = hashCode * -1521134295 + Begin.GetHashCode();
            hashCode = hashCode * -1521134295 + End.GetHashCode();
            hashCode = hashCode * -1521134295 + CallState.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Adressatenname);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AdressatenId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DataSource);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CalledNumber);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Note);
            return hashCode;
        }

        public override string ToString()
        {
            StringBuilder my_sb = new StringBuilder("DatevCtiData(");
            my_sb.Append(string.Format("CallID:{0} ", CallID));
            my_sb.Append(string.Format("SyncID:{0} ", SyncID));
            my_sb.Append(string.Format("AdressatenId:{0} ", AdressatenId));
            my_sb.Append(string.Format("Adressatenname:'{0}' ", Adressatenname));
            my_sb.Append(string.Format("CalledNumber:{0} ", CalledNumber));
            my_sb.Append(string.Format("DataSource:{0} ", DataSource));

            // A call state outside these four cases writes no CallState entry at all, and the same
            // holds for Direction below.
            switch (CallState)
            {
                case ENUM_CALLSTATE.eCSOffered:
                    my_sb.Append("CallState:OFFERED ");
                    break;
                case ENUM_CALLSTATE.eCSConnected:
                    my_sb.Append("CallState:CONNECTED ");
                    break;
                case ENUM_CALLSTATE.eCSFinished:
                    my_sb.Append("CallState:FINISHED ");
                    break;
                case ENUM_CALLSTATE.eCSAbsence:
                    my_sb.Append("CallState:ABSENCE ");
                    break;
            }

            switch (Direction)
            {
                case ENUM_DIRECTION.eDirIncoming:
                    my_sb.Append("Direction:INCOMING ");
                    break;
                case ENUM_DIRECTION.eDirOutgoing:
                    my_sb.Append("Direction:OUTGOING ");
                    break;
                case ENUM_DIRECTION.eDirUnknown:
                    my_sb.Append("Direction:UNKNOWN ");
                    break;
            }

            // Times are written in the current culture's default format, so the same call can log
            // differently on machines with other settings; unset times show as the minimum date.
            my_sb.Append(string.Format("Begin:'{0}' ", Begin));
            my_sb.Append(string.Format("End:'{0}' ", End));
            my_sb.Append(string.Format("Note:'{0}')", Note));

            return my_sb.ToString();
        }
    }
}
