/*
 * Declares three interfaces with ComImport, each bound to its COM identity by a Guid attribute, so
 * the runtime treats them as existing COM interfaces rather than managed ones. IDatevCtiData is a
 * property bag for one call: two string ids, direction, begin and end times, call state, addressee
 * name and id, data source, called number and a note. IDatevCtiHistory and IDatevCtiNotification
 * each take a single object parameter named pCallData, marshaled as an IDispatch pointer, and
 * return nothing. Because these members map onto fixed COM slots, their order, types and dispatch
 * ids must match the COM definition.
 */
using System;

namespace Datev.Cti.Buddylib
{
  /// <summary>
  /// Having no InterfaceType attribute, this ComImport interface is dual, so calls reach members
  /// either through the vtable, where slots follow declaration order, or through IDispatch by
  /// DispId; reordering properties or changing an id breaks binding to the COM object.
  /// </summary>
  [System.Runtime.InteropServices.Guid("A4F23D58-64A0-412B-8A9A-0088026DC967")]
  [System.Runtime.InteropServices.ComImport]
  public interface IDatevCtiData
  {
    /// <summary>
    /// Each accessor is an InternalCall stub forwarded by COM interop; strings cross as BSTR, which
    /// the marshaler allocates for a set and converts and frees after a get, and a null string
    /// crosses as a null BSTR.
    /// </summary>
    [System.Runtime.InteropServices.DispId(1)]
    string CallID { [System.Runtime.InteropServices.DispId(1), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(1), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    /// <summary>
    /// A second string id kept apart from CallID; this interface declares no relation between the
    /// two.
    /// </summary>
    [System.Runtime.InteropServices.DispId(2)]
    string SyncID { [System.Runtime.InteropServices.DispId(2), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(2), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    /// <summary>
    /// Passed without MarshalAs, so the ENUM_DIRECTION value crosses as its underlying integer.
    /// </summary>
    [System.Runtime.InteropServices.DispId(3)]
    ENUM_DIRECTION Direction { [System.Runtime.InteropServices.DispId(3), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(3), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }

    /// <summary>
    /// A DateTime without MarshalAs crosses COM as an OLE Automation DATE, a double of days and
    /// fractional days, so only values within that type's range can be carried.
    /// </summary>
    [System.Runtime.InteropServices.DispId(4)]
    DateTime Begin { [System.Runtime.InteropServices.DispId(4), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(4), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }

    /// <summary>
    /// Converted the same way as Begin.
    /// </summary>
    [System.Runtime.InteropServices.DispId(5)]
    DateTime End { [System.Runtime.InteropServices.DispId(5), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(5), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }

    /// <summary>
    /// Typed as ENUM_CALLSTATE, not the CallState enum in DatevClient.Service.Api.Model; the two
    /// are distinct types, so moving a value between them needs an explicit conversion.
    /// </summary>
    [System.Runtime.InteropServices.DispId(6)]
    ENUM_CALLSTATE CallState { [System.Runtime.InteropServices.DispId(6), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(6), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }

    /// <summary>
    /// A null BSTR from the COM object comes back as a null string, so callers must allow for null
    /// here and in the other string properties.
    /// </summary>
    [System.Runtime.InteropServices.DispId(7)]
    string Adressatenname { [System.Runtime.InteropServices.DispId(7), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(7), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    /// <summary>
    /// Held as a string, not a Guid; nothing in this interface parses or checks its format.
    /// </summary>
    [System.Runtime.InteropServices.DispId(8)]
    string AdressatenId { [System.Runtime.InteropServices.DispId(8), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(8), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    [System.Runtime.InteropServices.DispId(9)]
    string DataSource { [System.Runtime.InteropServices.DispId(9), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(9), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    /// <summary>
    /// Read-write like the other properties, so a setter here changes the value held by the COM
    /// object, not a managed copy.
    /// </summary>
    [System.Runtime.InteropServices.DispId(10)]
    string CalledNumber { [System.Runtime.InteropServices.DispId(10), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(10), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

    /// <summary>
    /// IDatevCtiService.AppendCallNote takes the whole IDatevCtiData, not just this string.
    /// </summary>
    [System.Runtime.InteropServices.DispId(11)]
    string Note { [System.Runtime.InteropServices.DispId(11), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(11), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }
  }

  /// <summary>
  /// Declared IUnknown-only, so calls go through the vtable alone and need no dispatch ids;
  /// GetCallData must stay first, since its slot directly follows the three IUnknown methods.
  /// </summary>
  [System.Runtime.InteropServices.Guid("9B1B44F5-222A-49A1-A200-56DE9DF10676")]
  [System.Runtime.InteropServices.ComImport]
  [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDatevCtiHistory
  {
    /// <summary>
    /// The parameter is input only and marshaled as an IDispatch pointer, so the argument must be a
    /// COM-callable object or null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void GetCallData([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
  }

  /// <summary>
  /// Dual by default like IDatevCtiData, so its DispIds 1, 3 and 4 must match the COM definition
  /// for dispatch calls to reach the right method.
  /// </summary>
  [System.Runtime.InteropServices.Guid("2C706C43-A0E8-4B18-98C2-BF1629AAD7C4")]
  [System.Runtime.InteropServices.ComImport]
  public interface IDatevCtiNotification
  {
    /// <summary>
    /// NewCall, CallStateChanged and CallAdressatChanged share one signature, so an implementer
    /// tells them apart only by which method is invoked.
    /// </summary>
    [System.Runtime.InteropServices.DispId(1)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void NewCall([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);

    /// <summary>
    /// Takes the same IDispatch call-data argument as NewCall.
    /// </summary>
    [System.Runtime.InteropServices.DispId(3)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void CallStateChanged([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);

    /// <summary>
    /// Same single IDispatch argument; the spelling Adressat matches the property names on
    /// IDatevCtiData.
    /// </summary>
    [System.Runtime.InteropServices.DispId(4)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void CallAdressatChanged([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
  }
}
