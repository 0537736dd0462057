/*
 * Callback for a finished asynchronous group write, reporting client handles and per-item errors.
 */
using System;
using System.Runtime.InteropServices;

namespace OPCAutomation
{

	public delegate void DIOPCGroupEvent_AsyncWriteCompleteEventHandler([In] int TransactionID, [In] int NumItems, [In] ref Array ClientHandles, [In] ref Array Errors);
}
