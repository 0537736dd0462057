/*
 * Declares the members DriverMX exposes through this interface: module name, connection state,
 * Open, the Q-prefixed connect, disconnect, device-status and CPU-type calls, and the CPU-type
 * dialog. Each is met by the DriverMX public member of the same name.
 */
namespace TORNERIA.MX {
    using System;
    using global::Base.Utility;
    using TORNERIA.Base;
    using DeviceType = System.String;
    using DeviceAddress = System.Int32;
    using CmdRes = System.Int32;

    public partial interface ILsDriverMX
    {
        #region System functions
        new string ModuleName { get; }
        new bool Connected { get; }
        #endregion

        #region Connection
        #region Ether
        int Open();
        #endregion
        #endregion

        #region Quoted from IActLLT
        new int QConnect(MxCpuType cpuType);
        new int QDisconnect();
        new int QEntryDeviceStatus(string deviceList, int length, int milliseconds, ref int data);
        new int QFreeDeviceStatus();
        new int QGetCpuType(out string szCpuName, out int lplCpuCode);
        #endregion

        #region IDriverMX
        new int QDialogGetCpuType(out MxCpuType cpuType);
        #endregion


    }
}
