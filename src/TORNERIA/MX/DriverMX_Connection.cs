/*
 * Holds the message and connection state. Verbosity controls what ShowMessageOnDemand shows,
 * Connected records whether the last QConnect opened, and the support object turns error codes
 * into text. QConnect sets the CPU type before Open, and the Ls methods map HRESULTs to
 * LsErrorCode.
 */
using System.Windows.Forms;
using TORNERIA.Base;
using Base.Utility;
using Microsoft.VisualStudio;
using ACTSUPPORTLib;

namespace TORNERIA.MX
{
    public partial class DriverMX
    {
        MessageBoxVerbosity _verbosity;
        bool _connected;
        ActSupportClass m_ActSupport;

        public MessageBoxVerbosity Verbosity
        {
            get
            {
                return _verbosity;
            }
            set
            {
                _verbosity = value;
            }
        }

        public string ModuleName
        {
            get
            {
                return "MX Component";
            }
        }

        public bool Connected
        {
            get
            {
                return _connected;
            }
            protected set
            {
                _connected = value;
            }
        }

        /// <summary>
        /// Static and subscribed in the constructor. It ignores its arguments and shows the same
        /// message box for every event.
        /// </summary>
        static void OnDeviceStatusHandler(string szDevice, int lData, int lReturnCode)
        {
            MessageBox.Show("OnDeviceStatusHandler");
        }

        /// <summary>
        /// ActCpuType must be set before Open. A failure adds no box here, because
        /// ShowMessageOnDemand shows nothing for a failed code when a progress text is given;
        /// Open's own override has already reported it.
        /// </summary>
        public int QConnect(MxCpuType cpuType)
        {
            ActCpuType = (int)cpuType;
            var hr = Open();
            _connected = hr == VSConstants.S_OK;
            ShowMessageOnDemand(hr, "MX S/W PLC Connected!!");
            return hr;
        }

        /// <summary>
        /// The flag is cleared before Close, whatever Close returns.
        /// </summary>
        public int QDisconnect()
        {
            _connected = false;
            return Close();
        }

        public int QGetCpuType(out string cpu, out int nCpuType)
        {
            return GetCpuType(out cpu, out nCpuType);
        }

        public int QFreeDeviceStatus()
        {
            return FreeDeviceStatus();
        }

        public int QEntryDeviceStatus(string szDeviceList, int lSize, int lMonitorCycle, ref int lplData)
        {
            return EntryDeviceStatus(szDeviceList, lSize, lMonitorCycle, ref lplData);
        }

        public int QGetErrorString(int errorCode, out string errorString)
        {
            return m_ActSupport.GetErrorMessage(errorCode, out errorString);
        }

        /// <summary>
        /// hr keeps QConnect's code, and only S_OK gives NoError.
        /// </summary>
        public void LsConnect(ref int hr, MxCpuType cpuType, ref LsErrorCode err)
        {
            err = LsErrorCode.NoError;
            hr = QConnect(cpuType);
            if (hr == VSConstants.S_OK)
            {
                err = LsErrorCode.NoError;
                return;
            }
            err = LsErrorCode.VendorSpecificFailure;
        }

        /// <summary>
        /// Closes the connection to the CPU.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        public LsErrorCode LsDisconnect(ref int hr)
        {
            hr = QDisconnect();
            if (hr != VSConstants.S_OK)
            {
                return LsErrorCode.VendorSpecificFailure;
            }
            return LsErrorCode.NoError;
        }
    }
}
