/*
 * Overrides the base ActLLTClass calls so each one runs the base implementation and passes its
 * return code through ShowMessageOnDemand. That helper may show a message box, depending on
 * Verbosity, and always returns the code unchanged. Because these are overrides, device access
 * elsewhere in DriverMX, such as GetDevice, SetDevice and the random reads and writes, goes
 * through this check too. This is why PseudoCheckDeviceExistence lowers Verbosity around its
 * probe. ShowMessageOnDemand takes its box title from the calling frame, which is the override
 * here, so the title names the operation that failed.
 */
namespace TORNERIA.MX {
    using System.Windows.Forms;
    using ACTLLTLib;
    using global::Base.Utility;

    public partial class DriverMX : ActLLTClass
    {
        public override int ReadDeviceBlock(string szDevice, int lSize, out int lplData)
        {
            return ShowMessageOnDemand(base.ReadDeviceBlock(szDevice, lSize, out lplData));
        }
        public override int CheckDeviceString(string szDevice, int lCheckType, int lSize, out int lplDeviceType, out string lpszDeviceName, out int lplDeviceNumber, out int lplDeviceRadix)
        {
            return ShowMessageOnDemand(base.CheckDeviceString(szDevice, lCheckType, lSize, out lplDeviceType, out lpszDeviceName, out lplDeviceNumber, out lplDeviceRadix));
        }
        /// <summary>
        /// QDisconnect and Dispose both close through this override.
        /// </summary>
        public override int Close()
        {
            return ShowMessageOnDemand(base.Close());
        }
        public override int EntryDeviceStatus(string szDeviceList, int lSize, int lMonitorCycle, ref int lplData)
        {
            return ShowMessageOnDemand(base.EntryDeviceStatus(szDeviceList, lSize, lMonitorCycle, ref lplData));
        }
        public override int FreeDeviceStatus()
        {
            return ShowMessageOnDemand(base.FreeDeviceStatus());
        }
        public override int GetClockData(out short lpsYear, out short lpsMonth, out short lpsDay, out short lpsDayOfWeek, out short lpsHour, out short lpsMinute, out short lpsSecond)
        {
            return ShowMessageOnDemand(base.GetClockData(out lpsYear, out lpsMonth, out lpsDay, out lpsDayOfWeek, out lpsHour, out lpsMinute, out lpsSecond));
        }
        public override int GetCpuType(out string szCpuName, out int lplCpuCode)
        {
            return ShowMessageOnDemand(base.GetCpuType(out szCpuName, out lplCpuCode));
        }
        /// <summary>
        /// Serves single reads in LsReadDevice, the existence probe and the fill methods. With
        /// Verbosity at SHOW_NOTHING it returns the code without any box.
        /// </summary>
        public override int GetDevice(string szDevice, out int lplData)
        {
            return ShowMessageOnDemand(base.GetDevice(szDevice, out lplData));
        }
        public override int GetDevice2(string szDevice, out short lpsData)
        {
            return ShowMessageOnDemand(base.GetDevice2(szDevice, out lpsData));
        }
        /// <summary>
        /// QConnect sets ActCpuType before calling this.
        /// </summary>
        public override int Open()
        {
            return ShowMessageOnDemand(base.Open());
        }
        public override int ReadBuffer(int lStartIO, int lAddress, int lSize, out short lpsData)
        {
            return ShowMessageOnDemand(base.ReadBuffer(lStartIO, lAddress, lSize, out lpsData));
        }
        public override int ReadDeviceBlock2(string szDevice, int lSize, out short lpsData)
        {
            return ShowMessageOnDemand(base.ReadDeviceBlock2(szDevice, lSize, out lpsData));
        }
        /// <summary>
        /// szDeviceList is a newline-separated list such as GetAddresses builds, and lSize should
        /// match the number of names in it. Callers pass the first element of an int array as
        /// lplData.
        /// </summary>
        public override int ReadDeviceRandom(string szDeviceList, int lSize, out int lplData)
        {
            return ShowMessageOnDemand(base.ReadDeviceRandom(szDeviceList, lSize, out lplData));
        }
        public override int ReadDeviceRandom2(string szDeviceList, int lSize, out short lpsData)
        {
            return ShowMessageOnDemand(base.ReadDeviceRandom2(szDeviceList, lSize, out lpsData));
        }
        public override int SetClockData(short sYear, short sMonth, short sDay, short sDayOfWeek, short sHour, short sMinute, short sSecond)
        {
            return ShowMessageOnDemand(base.SetClockData(sYear, sMonth, sDay, sDayOfWeek, sHour, sMinute, sSecond));
        }

        public override int SetCpuStatus(int lOperation)
        {
            return ShowMessageOnDemand(base.SetCpuStatus(lOperation));
        }
        /// <summary>
        /// Used by the fill methods and the per-device write path. A nonzero code here is what
        /// stops FillBitRangeDevice and FillWordDevice.
        /// </summary>
        public override int SetDevice(string szDevice, int lData)
        {
            return ShowMessageOnDemand(base.SetDevice(szDevice, lData));
        }
        public override int SetDevice2(string szDevice, short sData)
        {
            return ShowMessageOnDemand(base.SetDevice2(szDevice, sData));
        }

        public override int WriteBuffer(int lStartIO, int lAddress, int lSize, ref short lpsData)
        {
            return ShowMessageOnDemand(base.WriteBuffer(lStartIO, lAddress, lSize, ref lpsData));
        }
        public override int WriteDeviceBlock(string szDevice, int lSize, ref int lplData)
        {
            return ShowMessageOnDemand(base.WriteDeviceBlock(szDevice, lSize, ref lplData));
        }
        public override int WriteDeviceBlock2(string szDevice, int lSize, ref short lpsData)
        {
            return ShowMessageOnDemand(base.WriteDeviceBlock2(szDevice, lSize, ref lpsData));
        }
        /// <summary>
        /// Takes the same list form as ReadDeviceRandom, with lplData being the first of lSize ints
        /// to write.
        /// </summary>
        public override int WriteDeviceRandom(string szDeviceList, int lSize, ref int lplData)
        {
            return ShowMessageOnDemand(base.WriteDeviceRandom(szDeviceList, lSize, ref lplData));
        }
        public override int WriteDeviceRandom2(string szDeviceList, int lSize, ref short lpsData)
        {
            return ShowMessageOnDemand(base.WriteDeviceRandom2(szDeviceList, lSize, ref lpsData));
        }

    }
}
