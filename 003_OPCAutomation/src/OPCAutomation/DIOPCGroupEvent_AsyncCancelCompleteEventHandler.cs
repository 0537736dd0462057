using System.Runtime.InteropServices;

namespace OPCAutomation
{
	/// <summary>
	/// No calling-convention attribute, so the default Winapi (stdcall) convention applies to
	/// native pointers.
	/// </summary>
	[TypeIdentifier("28e68f91-8d75-11d1-8dc3-3c302a000000", "OPCAutomation.DIOPCGroupEvent_AsyncCancelCompleteEventHandler")]

	public delegate void DIOPCGroupEvent_AsyncCancelCompleteEventHandler([In] int CancelID);
}
