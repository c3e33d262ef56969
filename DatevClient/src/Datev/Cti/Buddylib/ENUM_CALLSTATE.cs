using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Datev.Cti.Buddylib
{
    /// <summary>
    /// Values run from 0 in declaration order; eCSAbsence is 0, and the order must stay as the COM
    /// type defines it.
    /// </summary>
    [TypeIdentifier("7B4140CC-B0A3-4766-A412-AC7BB5EE85B1", "Datev.Cti.Buddylib.ENUM_CALLSTATE")]
    [Guid("49ED95EB-15C7-4D88-9BA9-C0B77553F096")]
    public enum ENUM_CALLSTATE
    {
        eCSAbsence,
        /// <summary>
        /// Anruf offeriert.
        /// </summary>
        eCSOffered,
        /// <summary>
        /// Anruf angenommen
        /// </summary>
        eCSConnected,
        /// <summary>
        /// Anruf beendet
        /// </summary>
        eCSFinished
    }
}
