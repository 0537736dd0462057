/*
 * COM interop declaration of an OPC item. ServerHandle identifies it to the server, Write sends a
 * value, and Read fills value, quality and timestamp from the source given; Symbol.cs passes
 * OPCDevice as that source.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
	[Guid("28E68F99-8D75-11D1-8DC3-3C302A000000")]

	[DefaultMember("Value")]

	[ComImport]
	public interface OPCItem
	{
		int ServerHandle
		{
			[DispId(1610743811)]
			get;
		}

		[DispId(1610743825)]
		void Read([In] short Source, [Optional][MarshalAs(UnmanagedType.Struct)] out object Value, [Optional][MarshalAs(UnmanagedType.Struct)] out object Quality, [Optional][MarshalAs(UnmanagedType.Struct)] out object TimeStamp);

		[DispId(1610743826)]
		void Write([In][MarshalAs(UnmanagedType.Struct)] object Value);
	}
}
