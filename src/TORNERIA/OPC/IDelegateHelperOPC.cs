/*
 * Declares the native-callable delegate types and the COM-visible interface that DelegateHelperOPC
 * implements. Each delegate is marked Cdecl, and each Tester variant exercises one marshaling
 * shape: a BSTR string, VARIANTs by reference, or arrays passed either inside a VARIANT or as a
 * SAFEARRAY. Every factory method of the interface builds one of these types, or one of the
 * OPCAutomation event delegates, from a native function pointer.
 */
using OPCAutomation;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TORNERIA.OPC
{
    /// <summary>
    /// Each ref object argument arrives as a VARIANT pointer, so a native caller passes the arrays
    /// wrapped in VARIANTs rather than as bare SAFEARRAYs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateOpcDataChange(int TransactionID, int NumItems,
                    ref object ClientHandles,
                    ref object ItemValues,
                    ref object Qualities,
                    ref object TimeStamps);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateTesterBSTR([In][MarshalAs(UnmanagedType.BStr)] string str);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateTesterVARIANT([In][MarshalAs(UnmanagedType.BStr)] string name, [In] ref object obj);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateTesterVARIANT2([In] ref object obj1, [In] ref object obj2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateTesterSystemArrayAsVariant([In] ref object obj);
    /// <summary>
    /// A ref Array parameter marshals as a SAFEARRAY pointer, the same shape the OPCAutomation
    /// event delegates use.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DelegateTesterSystemArrayAsSafeArray([In] ref Array ary);

    [ComVisible(true)]
    [Guid("6A270050-09C2-47EB-8EC9-A235C28CECA9")]
    public interface IDelegateHelperOPC
    {
        DelegateOpcDataChange CreateDelegateCustom_DataChange(IntPtr func);
        DIOPCGroupEvent_AsyncCancelCompleteEventHandler CreateDelegateRaw_AsyncCancelComplete(IntPtr func);
        DIOPCGroupEvent_AsyncReadCompleteEventHandler CreateDelegateRaw_AsyncReadComplete(IntPtr func);
        DIOPCGroupEvent_AsyncWriteCompleteEventHandler CreateDelegateRaw_AsyncWriteComplete(IntPtr func);
        DIOPCGroupEvent_DataChangeEventHandler CreateDelegateRaw_DataChange(IntPtr func);
        DelegateTesterBSTR CreateDelegate_BSTR(IntPtr func);
        DelegateTesterVARIANT CreateDelegate_VARIANT(IntPtr func);
        DelegateTesterVARIANT2 CreateDelegate_VARIANT2(IntPtr func);
        DelegateTesterSystemArrayAsVariant CreateDelegate_SystemArrayAsVariant(IntPtr func);
        DelegateTesterSystemArrayAsSafeArray CreateDelegate_SystemArrayAsSafeArray(IntPtr func);
    }
}
