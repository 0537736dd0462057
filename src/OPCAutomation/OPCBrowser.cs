/*
 * COM interop declaration of an OPC browser with no logic of its own. The runtime maps each member
 * onto the COM object, so names, DispIds and marshaling attributes have to agree with the server's
 * definition.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
	[Guid("28E68F94-8D75-11D1-8DC3-3C302A000000")]

	[ComImport]
	public interface OPCBrowser : IEnumerable
	{
		int Organization
		{
			[DispId(1610743808)]
			get;
		}

		/// <summary>
		/// DispId -4 is the standard COM enumerator id. The custom marshaler turns the returned
		/// IEnumVARIANT into an IEnumerator, so foreach works over the browser.
		/// </summary>
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();

		string CurrentPosition
		{
			[DispId(1610743815)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		int Count
		{
			[DispId(1610743816)]
			get;
		}

		[DispId(1610743818)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string Item([In][MarshalAs(UnmanagedType.Struct)] object ItemSpecifier);

		[DispId(1610743819)]
		void ShowBranches();

		[DispId(1610743820)]
		void ShowLeafs([In][Optional][MarshalAs(UnmanagedType.Struct)] object Flat);

		[DispId(1610743822)]
		void MoveToRoot();

		[DispId(1610743823)]
		void MoveDown([In][MarshalAs(UnmanagedType.BStr)] string Branch);
	}

}
