/*
 * Declares managed views of two COM components, each offering a single GetErrorMessage call at
 * DispId 1. One component, ActSupport, takes an int code and returns a BSTR message through an out
 * string, plus an int result. The other, ActMLSupport, passes the code, the message and the result
 * as VARIANTs. Each component has a three-step interface chain ending in a coclass interface whose
 * CoClass attribute lets `new ActSupport()` or `new ActMLSupport()` create the matching class
 * through COM activation. The event source interfaces declare no members, so the sink helpers only
 * carry a cookie field.
 */
namespace ACTSUPPORTLib
{

    /// <summary>
    /// Implements the empty _IActSupportEvents, so an instance can be handed over as a sink but
    /// never receives a call.
    /// </summary>
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _IActSupportEvents_SinkHelper : _IActSupportEvents
    {
        /// <summary>
        /// Starts at zero in the constructor, and nothing in this file writes it again; it is
        /// public so code outside the class can read or store it.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Internal, so only code in this assembly can create a sink.
        /// </summary>
        internal _IActSupportEvents_SinkHelper()
        {
            m_dwCookie = 0;
        }
    }





    /// <summary>
    /// Counterpart of _IActSupportEvents_SinkHelper for the ActMLSupport event interface, and
    /// equally empty.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _IActMLSupportEvents_SinkHelper : _IActMLSupportEvents
    {
        /// <summary>
        /// Holds zero from construction on; no code shown here changes it.
        /// </summary>
        public int m_dwCookie;

        internal _IActMLSupportEvents_SinkHelper()
        {
            m_dwCookie = 0;
        }
    }



    /// <summary>
    /// ComImport with no method bodies, so creating this class activates the COM object named by
    /// the Guid, and every call goes to that object. ComSourceInterfaces lists the source interface
    /// names as a null-separated string ending in a double null.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)2),
    System.Runtime.InteropServices.Guid("5713F0A2-6F4A-11D5-9315-009099244EFD"),
    System.Runtime.InteropServices.ComSourceInterfaces("ACTSUPPORTLib._IActMLSupportEvents\0\0"),
    System.Runtime.InteropServices.ClassInterface((short)0)]
    public class ActMLSupportClass : IActMLSupport3, ActMLSupport, _IActMLSupportEvents_Event
    {

        /// <summary>
        /// InternalCall on an extern method means the runtime routes the call to the COM object's
        /// implementation, and there is no managed body to step into. Both the in code and the out
        /// message are marshalled as VARIANTs, so any type that fits a VARIANT can be passed, and
        /// callers must check the runtime type of what comes back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.InteropServices.DispId(1)]
        public virtual extern object GetErrorMessage([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object varErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] out object lpvarErrorMessage);
    }

    /// <summary>
    /// Same pattern as ActMLSupportClass, but bound to the int/BSTR interface chain and to
    /// _IActSupportEvents as its source.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.Guid("5713F0A5-6F4A-11D5-9315-009099244EFD"),
    System.Runtime.InteropServices.ClassInterface((short)0),
    System.Runtime.InteropServices.ComSourceInterfaces("ACTSUPPORTLib._IActSupportEvents\0\0"),
    System.Runtime.InteropServices.TypeLibType((short)2)]
    public class ActSupportClass : IActSupport3, ActSupport, _IActSupportEvents_Event
    {

        /// <summary>
        /// The BSTR out parameter becomes a managed string; the int return value is the COM
        /// method's own result value and is separate from any HRESULT, which the runtime turns into
        /// an exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        public virtual extern int GetErrorMessage([System.Runtime.InteropServices.In] int lErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string lpszErrorMessage);
    }

    /// <summary>
    /// Base of the VARIANT-based chain; its one method sits at DispId 1.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("5713F0A1-6F4A-11D5-9315-009099244EFD")]
    public interface IActMLSupport
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.InteropServices.DispId(1)]
        object GetErrorMessage([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object varErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] out object lpvarErrorMessage);
    }

    /// <summary>
    /// Redeclares GetErrorMessage with `new` because a COM interop interface's vtable is built only
    /// from the members it declares itself. Dropping the redeclaration would shift the slots away
    /// from the native layout.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("8716604A-710B-11D5-9318-009099244EFD")]
    public interface IActMLSupport2 : IActMLSupport
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.InteropServices.DispId(1)]
        new object GetErrorMessage([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object varErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] out object lpvarErrorMessage);
    }

    /// <summary>
    /// Same redeclaration rule as IActMLSupport2; ActMLSupport shares this Guid, so a cast to
    /// either one asks the object for the same interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("8716604B-710B-11D5-9318-009099244EFD")]
    public interface IActMLSupport3 : IActMLSupport2
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.InteropServices.DispId(1)]
        new object GetErrorMessage([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object varErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] out object lpvarErrorMessage);
    }

    /// <summary>
    /// Base of the int/BSTR chain, with GetErrorMessage at DispId 1 like the VARIANT chain.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("5713F0A4-6F4A-11D5-9315-009099244EFD")]
    public interface IActSupport
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        int GetErrorMessage([System.Runtime.InteropServices.In] int lErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string lpszErrorMessage);
    }

    /// <summary>
    /// Repeats the base method with `new` so the interop vtable keeps it in the first slot.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("8716604C-710B-11D5-9318-009099244EFD")]
    public interface IActSupport2 : IActSupport
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        new int GetErrorMessage([System.Runtime.InteropServices.In] int lErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string lpszErrorMessage);
    }

    /// <summary>
    /// Its Guid is reused by ActSupport, so both names resolve to one COM interface at
    /// QueryInterface time.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4160),
    System.Runtime.InteropServices.Guid("8716604D-710B-11D5-9318-009099244EFD")]
    public interface IActSupport3 : IActSupport2
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        new int GetErrorMessage([System.Runtime.InteropServices.In] int lErrorCode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string lpszErrorMessage);
    }

    /// <summary>
    /// Declares no members, so the component can raise nothing through it that managed code would
    /// see.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4096),
    System.Runtime.InteropServices.InterfaceType((short)2),
    System.Runtime.InteropServices.Guid("5713F0A6-6F4A-11D5-9315-009099244EFD")]
    public interface _IActSupportEvents
    {
    }

    /// <summary>
    /// Empty like _IActSupportEvents; ActMLSupportClass names it as its source interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.TypeLibType((short)4096),
    System.Runtime.InteropServices.InterfaceType((short)2),
    System.Runtime.InteropServices.Guid("5713F0A3-6F4A-11D5-9315-009099244EFD")]
    public interface _IActMLSupportEvents
    {
    }

    /// <summary>
    /// The source interfaces have no events, so their event interfaces declare none.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false),
    System.Runtime.InteropServices.TypeLibType((short)16)]
    public interface _IActSupportEvents_Event
    {
    }

    /// <summary>
    /// ComVisible(false) keeps it out of what COM sees; ActMLSupportClass implements it only to
    /// match the source-interface pattern.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false),
    System.Runtime.InteropServices.TypeLibType((short)16)]
    public interface _IActMLSupportEvents_Event
    {
    }

    /// <summary>
    /// Through the CoClass attribute, `new ActSupport()` creates an ActSupportClass and returns it
    /// typed as this interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.Guid("8716604D-710B-11D5-9318-009099244EFD"),
    System.Runtime.InteropServices.CoClass(typeof(ActSupportClass))]
    public interface ActSupport : IActSupport3
    {
    }

    /// <summary>
    /// As with ActSupport, construction through this interface yields an ActMLSupportClass instance
    /// reached via the IActMLSupport3 Guid.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.Guid("8716604B-710B-11D5-9318-009099244EFD"),
    System.Runtime.InteropServices.CoClass(typeof(ActMLSupportClass))]
    public interface ActMLSupport : IActMLSupport3
    {
    }
}
