/*
 * Call direction values for the Buddylib COM types; members take implicit values 0, 1, 2 in order,
 * so reordering changes them across COM.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Datev.Cti.Buddylib
{
    [Guid("9B96B7A5-F77C-4D9C-AD68-C2F2477A3CC4")]
    [TypeIdentifier("7B4140CC-B0A3-4766-A412-AC7BB5EE85B1", "Datev.Cti.Buddylib.ENUM_DIRECTION")]
    public enum ENUM_DIRECTION
    {
        eDirUnknown,
        /// <summary>
        /// eingehender Anruf
        /// </summary>
        eDirIncoming,
        /// <summary>
        /// ausgehender Anruf
        /// </summary>
        eDirOutgoing
    }
}
