namespace TORNERIA.MX {
    using System;
    using global::Base.Utility;
    using TORNERIA.Base;
    using DeviceType = System.String;
    using DeviceAddress = System.Int32;
    using CmdRes = System.Int32;

    /// <summary>
    /// Surface of the driver as seen by the host. The Q-prefixed methods return the control's raw
    /// result codes.
    /// </summary>
    public partial interface ILsDriverMX
    {
        #region System functions
        string ModuleName { get; }
        bool Connected { get; }
        #endregion

        #region Connection
        #region Ether
        int Open();
        #endregion
        #endregion

        #region Quoted from IActLLT
        int QConnect(MxCpuType cpuType);
        int QDisconnect();
        int QEntryDeviceStatus(string deviceList, int length, int milliseconds, ref int data);
        int QFreeDeviceStatus();
        int QGetCpuType(out string szCpuName, out int lplCpuCode);
        #endregion

        #region IDriverMX
        int QDialogGetCpuType(out MxCpuType cpuType);
        #endregion


    }
}
