using System;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
	[TypeIdentifier("28e68f91-8d75-11d1-8dc3-3c302a000000", "OPCAutomation.DIOPCGroupEvent_AsyncWriteCompleteEventHandler")]

	public delegate void DIOPCGroupEvent_AsyncWriteCompleteEventHandler([In] int TransactionID, [In] int NumItems, [In] ref Array ClientHandles, [In] ref Array Errors);
}
