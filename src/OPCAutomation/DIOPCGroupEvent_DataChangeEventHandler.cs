/*
 * Callback for OPC group data changes, passing client handles with their new values, qualities and
 * timestamps.
 */
using System;
using System.Runtime.InteropServices;

namespace OPCAutomation
{

	public delegate void DIOPCGroupEvent_DataChangeEventHandler([In] int TransactionID, [In] int NumItems, [In] ref Array ClientHandles, [In] ref Array ItemValues, [In] ref Array Qualities, [In] ref Array TimeStamps);
}
