/*
 * COM call directions: 0 for unknown, 1 for incoming and 2 for outgoing, by declared order.
 */
namespace Datev.Cti.Buddylib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("9B96B7A5-F77C-4D9C-AD68-C2F2477A3CC4")]
    public enum ENUM_DIRECTION
    {
        eDirUnknown,
        eDirIncoming,
        eDirOutgoing
    }
}
