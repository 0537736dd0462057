/*
 * Declares the COM-visible dual interfaces of an MX Component driver and the CPU type enumeration
 * they pass around. IDriverMX methods return an int status and take or give the CPU type as
 * MxCpuType. ILsDriverMX extends it with methods that report both a ref hResult and an
 * LsErrorCode. Dispatch ids are fixed per interface, so renumbering one changes which member
 * late-bound callers invoke.
 */
namespace TORNERIA.MX
{
    [System.Runtime.InteropServices.Guid("32F1E380-57F8-43C6-B5CC-E8CFFC8E43B4")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public partial interface IDriverMX : TORNERIA.Base.IBaseDriver
    {

		[System.Runtime.InteropServices.DispId(1)]
		int QDialogGetCpuType(out MxCpuType cpuType);

		[System.Runtime.InteropServices.DispId(2)]
		int QConnect(MxCpuType cpuType);

		[System.Runtime.InteropServices.DispId(3)]
		int QDisconnect();

		[System.Runtime.InteropServices.DispId(4)]
		int QGetCpuType(out string cpu, out int nCpuType);

		[System.Runtime.InteropServices.DispId(5)]
		int QFreeDeviceStatus();

		[System.Runtime.InteropServices.DispId(6)]
		int QEntryDeviceStatus(string szDeviceList, int lSize, int lMonitorCycle, ref int lplData);

		/// <summary>
		/// The new modifier hides the IBaseDriver member, so this declaration is the one bound to
		/// DispId 11 in this interface.
		/// </summary>
		[System.Runtime.InteropServices.DispId(11)]
		new TORNERIA.Base.MessageBoxVerbosity Verbosity { get; set; }

		[System.Runtime.InteropServices.DispId(12)]
		string ModuleName { get; }
	}

    /// <summary>
    /// Defines the interface for the driver executed in MX Component.
    /// </summary>
	[System.Runtime.InteropServices.Guid("AD5FF78A-A08E-4B36-A46E-35FB71042EB6")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
	public partial interface ILsDriverMX : IDriverMX, TORNERIA.Base.IBaseDriver
    {

		/// <summary>
		/// Unlike LsDisconnect and LsDialogGetCpuType, this returns nothing and reports its
		/// LsErrorCode through the ref err argument.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		void LsConnect(ref int hResult, MxCpuType cpuType, ref TORNERIA.Base.LsErrorCode err);

		[System.Runtime.InteropServices.DispId(2)]
		TORNERIA.Base.LsErrorCode LsDisconnect(ref int hResult);

		[System.Runtime.InteropServices.DispId(3)]
		TORNERIA.Base.LsErrorCode LsDialogGetCpuType(ref int hResult, out MxCpuType cpuType);

		/// <summary>
		/// The error code comes second here but last in LsWriteDevice, so callers must not assume
		/// the two signatures share an argument order.
		/// </summary>
		[System.Runtime.InteropServices.DispId(5)]
        void LsReadDevice(ref int hResult, ref TORNERIA.Base.LsErrorCode nErrCode, string addressT, int byteIndex, int length, System.IntPtr hBuffer);

        [System.Runtime.InteropServices.DispId(6)]
        void LsWriteDevice(ref int hResult, string addressT, int byteIndex, int length, System.IntPtr hBuffer, ref TORNERIA.Base.LsErrorCode nErrCode);

        [System.Runtime.InteropServices.DispId(7)]
        TORNERIA.Base.LsErrorCode LsGetVendorSpecificErrorString(int errorCode, out string errorString);

        /// <summary>
        /// Redeclared with new so Verbosity gets DispId 8 in this interface, separate from its
        /// DispId 11 in IDriverMX.
        /// </summary>
        [System.Runtime.InteropServices.DispId(8)]
        new TORNERIA.Base.MessageBoxVerbosity Verbosity { get; set; }
    }

    /// <summary>
    /// Defines the CPU Type id for MX component.
    /// </summary>
    public enum MxCpuType
	{
		/// <summary>
		/// Zero is the default for an unassigned MxCpuType field or out value.
		/// </summary>
		Undefined = 0,
		/// <summary>
		/// Values are neither contiguous nor in declaration order (Q26UDHCPU, listed last, is
		/// 0x74), so code must not treat them as a range or an array index.
		/// </summary>
		Q00JCPU = 0x30,
		Q00CPU = 0x31,
		Q01CPU = 0x32,
		Q02CPU = 0x22,
		Q06CPU = 0x23,
		Q12CPU = 0x24,
		Q25CPU = 0x25,
		Q12PHCPU = 0x41,
		Q25PHCPU = 0x42,
		Q02CPU_A = 0x141,
		Q06CPU_A = 0x142,
		Q2ACPU = 0x11,
		Q2AS1CPU = 0x12,
		Q3ACPU = 0x13,
		Q4ACPU = 0x14,
		A0J2HCPU = 0x102,
		A1FXCPU = 0x103,
		A1SCPU = 0x104,
		A1SHCPU = 0x105,
		A1NCPU = 0x106,
		A2CCPU = 0x107,
		A2NCPU = 0x108,
		A2SHCPU = 0x109,
		A3NCPU = 0x10A,
		A2ACPU = 0x10C,
		A3ACPU = 0x10D,
		A2UCPU = 0x10E,
		A2USHS1CPU = 0x10F,
		A3UCPU = 0x110,
		A4UCPU = 0x111,
		FX0CPU = 0x201,
		FX0NCPU = 0x202,
		FX1CPU = 0x203,
		FX2CPU = 0x204,
		FX2NCPU = 0x205,
		FX1SCPU = 0x206,
		FX1NCPU = 0x207,
		A171SHCPU = 0x601,
		A172SHCPU = 0x602,
		A273UHCPU = 0x603,
		A173UHCPU = 0x604,
		BOARD = 0x401,
		Q26UDHCPU = 0x74,
	}
}
