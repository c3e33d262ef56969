/*
 * Imported COM interface with two calls, Dial and Drop, each taking call data marshalled as an
 * IDispatch object.
 */
namespace Datev.Cti.Buddylib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("867665AF-5040-4134-8D8D-3B7E9013EA12"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDatevCtiControl
    {
        /// <summary>
        /// Method order sets the vtable slots, so it must not change.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Dial([MarshalAs(UnmanagedType.IDispatch), In] object pCallData);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Drop([In, MarshalAs(UnmanagedType.IDispatch)] object pCallData);
    }
}
