/*
 * COM call states used by the buddy library; their values run from 0 to 3 in declared order.
 */
namespace Datev.Cti.Buddylib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("49ED95EB-15C7-4D88-9BA9-C0B77553F096")]
    public enum ENUM_CALLSTATE
    {
        eCSAbsence,
        eCSOffered,
        eCSConnected,
        eCSFinished
    }
}
