/*
 * COM-creatable helper that turns native function pointers into managed delegates of the callback
 * types IDriverOPC accepts. Every public method forwards to the one generic CreateDelegate and
 * differs only in the delegate type it requests, so a native caller can obtain a delegate here and
 * then pass it to a driver registration or test method. The class holds no state.
 */
using OPCAutomation;
using System;
using System.Runtime.InteropServices;

namespace TORNERIA.OPC
{
    [ComVisible(true)]
    [Guid("52CB7ABB-8767-4600-8342-9CA93CFE8FBF")]
    [ProgId("TORNERIA.OPC.Kepware.DelegateHelper")]
    public class DelegateHelperOPC : IDelegateHelperOPC
    {
        /// <summary>
        /// Marshal.GetDelegateForFunctionPointer throws when func is zero. The delegate only wraps
        /// the pointer, so the native function must stay callable for as long as the delegate is
        /// used; the as-cast cannot yield null because the requested type is T itself.
        /// </summary>
        private T CreateDelegate<T>(IntPtr func) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(func, typeof(T)) as T;
        }

        /// <summary>
        /// The Raw variants use the OPCAutomation event signatures, which carry no
        /// calling-convention attribute, unlike the Cdecl delegates of IDelegateHelperOPC.cs.
        /// </summary>
        public DIOPCGroupEvent_AsyncCancelCompleteEventHandler CreateDelegateRaw_AsyncCancelComplete(IntPtr func)
        {
            return CreateDelegate<DIOPCGroupEvent_AsyncCancelCompleteEventHandler>(func);
        }

        public DIOPCGroupEvent_AsyncReadCompleteEventHandler CreateDelegateRaw_AsyncReadComplete(IntPtr func)
        {
            return CreateDelegate<DIOPCGroupEvent_AsyncReadCompleteEventHandler>(func);
        }

        public DIOPCGroupEvent_AsyncWriteCompleteEventHandler CreateDelegateRaw_AsyncWriteComplete(IntPtr func)
        {
            return CreateDelegate<DIOPCGroupEvent_AsyncWriteCompleteEventHandler>(func);
        }

        public DIOPCGroupEvent_DataChangeEventHandler CreateDelegateRaw_DataChange(IntPtr func)
        {
            return CreateDelegate<DIOPCGroupEvent_DataChangeEventHandler>(func);
        }

        public DelegateTesterBSTR CreateDelegate_BSTR(IntPtr func)
        {
            return CreateDelegate<DelegateTesterBSTR>(func);
        }

        public DelegateTesterVARIANT CreateDelegate_VARIANT(IntPtr func)
        {
            return CreateDelegate<DelegateTesterVARIANT>(func);
        }

        public DelegateTesterVARIANT2 CreateDelegate_VARIANT2(IntPtr func)
        {
            return CreateDelegate<DelegateTesterVARIANT2>(func);
        }

        public DelegateTesterSystemArrayAsVariant CreateDelegate_SystemArrayAsVariant(IntPtr func)
        {
            return CreateDelegate<DelegateTesterSystemArrayAsVariant>(func);
        }

        public DelegateTesterSystemArrayAsSafeArray CreateDelegate_SystemArrayAsSafeArray(IntPtr func)
        {
            return CreateDelegate<DelegateTesterSystemArrayAsSafeArray>(func);
        }

        /// <summary>
        /// Same callback shape as the DataChange event, but Cdecl and with each array passed as ref
        /// object.
        /// </summary>
        public DelegateOpcDataChange CreateDelegateCustom_DataChange(IntPtr func)
        {
            return CreateDelegate<DelegateOpcDataChange>(func);
        }
    }
}
