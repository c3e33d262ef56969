/*
 * Declares the COM interface through which one call's data is read and written: call ID,
 * direction, call state, addressee name, called number and note. The interface is imported rather
 * than implemented here, so the runtime supplies every accessor, marshalling strings as BSTR and
 * the two enums as their integer values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Datev.Cti.Buddylib
{
    /// <summary>
    /// Bound to the COM interface by this GUID, and TypeIdentifier marks it for type equivalence
    /// matched by GUID, so the GUID must stay identical to the registered interface.
    /// </summary>
    [Guid("A4F23D58-64A0-412B-8A9A-0088026DC967")]
    [TypeIdentifier]
    [ComImport]
    public interface IDatevCtiData
    {
        /// <summary>
        /// Eindeutige CallID der Telefonie. </summary>
        [DispId(1)]
        string CallID
        {
            // There is no managed body: InternalCall with the Runtime code type hands each call to
            // COM interop. In a ComImport interface the declaration order of members sets the
            // vtable slots, so properties and accessors must not be reordered.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // The setter takes the value inbound only, and the string is passed out as a BSTR.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(1)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// Wählrichtung </summary>
        [DispId(3)]
        ENUM_DIRECTION Direction
        {
            // The enum crosses COM as its underlying integer, so ENUM_DIRECTION values must match
            // the COM definition.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(3)]
            [param: In]
            set;
        }

        /// <summary>
        /// Status des Anrufs </summary>
        [DispId(6)]
        ENUM_CALLSTATE CallState
        {
            // The same integer mapping applies to ENUM_CALLSTATE.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(6)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(6)]
            [param: In]
            set;
        }

        /// <summary>
        /// Name des Adressaten. </summary>
        [DispId(7)]
        string Adressatenname
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(7)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// Nummer des Anrufs. </summary>
        [DispId(10)]
        string CalledNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// Anmerkungstext. </summary>
        [DispId(11)]
        string Note
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }
    }
}
