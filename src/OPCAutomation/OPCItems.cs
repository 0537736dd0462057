/*
 * COM interop declaration of a group's item collection. AddItem registers an item ID under a
 * caller-chosen client handle and returns the OPCItem, GetOPCItem looks an item up by its server
 * handle, and DefaultAccessPath is a read-write string.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
	[Guid("28E68F98-8D75-11D1-8DC3-3C302A000000")]

	[DefaultMember("Item")]

	[ComImport]
	public interface OPCItems : IEnumerable
	{
		string DefaultAccessPath
		{
			[DispId(1610743811)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
			[DispId(1610743811)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(1610743818)]
		[return: MarshalAs(UnmanagedType.Interface)]
		OPCItem GetOPCItem([In] int ServerHandle);

		[DispId(1610743819)]
		[return: MarshalAs(UnmanagedType.Interface)]
		OPCItem AddItem([In][MarshalAs(UnmanagedType.BStr)] string ItemID, [In] int ClientHandle);
	}

}
