/*
 * Platform-invoke declarations for oleaut32 functions that work with active COM objects and type
 * libraries. DatevCallComponent uses GetActiveObject to find DATEV's running notification object.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// Class for easier access to ole32.dll and oleaut32.dll methods.
    /// </summary>
    class OleComponent
    {
        /// <summary>
        /// The uint result is an HRESULT, and zero means success.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetActiveObject(ref Guid ClsId, ref uint reserved, [MarshalAs(UnmanagedType.IUnknown)]out object pprot);

        /// <summary>
        /// pdwRegister returns the token that RevokeActiveObject later takes to remove the
        /// registration.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object pIUnknown, ref Guid refclsid, uint flags, out uint pdwRegister);

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint RevokeActiveObject(uint pdwRegister, [MarshalAs(UnmanagedType.AsAny)] object reserved);

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint LoadRegTypeLib(ref Guid rguid, ushort wVerMajor, ushort wVerMinor, uint lcid, out ITypeLib typeLib);
    }
}
