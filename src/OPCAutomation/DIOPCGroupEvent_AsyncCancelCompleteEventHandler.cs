/*
 * Callback signature reporting the completion of an OPC group's asynchronous cancel.
 */
using System.Runtime.InteropServices;

namespace OPCAutomation
{

	public delegate void DIOPCGroupEvent_AsyncCancelCompleteEventHandler([In] int CancelID);
}
