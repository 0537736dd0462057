using System;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
	[TypeIdentifier("28e68f91-8d75-11d1-8dc3-3c302a000000", "OPCAutomation.DIOPCGroupEvent_AsyncReadCompleteEventHandler")]

	public delegate void DIOPCGroupEvent_AsyncReadCompleteEventHandler([In] int TransactionID, [In] int NumItems, [In] ref Array ClientHandles, [In] ref Array ItemValues, [In] ref Array Qualities, [In] ref Array TimeStamps, [In] ref Array Errors);
}
