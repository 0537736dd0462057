/*
 * Manages the monitor symbols and the monitor thread, and forwards the connection properties to
 * the base control. Symbol changes take the shared mutex, which the monitor holds for each polling
 * pass, so a change waits for the pass in progress to finish. QStartMonitor and QStopMonitor
 * coordinate only through _stop_count. The callback set here is the one the monitor invokes with
 * changed values.
 */
namespace TORNERIA.MX {
    using System;
    using ACTLLTLib;
    using TORNERIA.Base;
    using Microsoft.VisualStudio;
    using CmdRes = System.Int32;
    using System.Windows.Forms;
    using DeviceAddress = System.Int32;
    using DeviceValue = System.Int32;

    public partial class DriverMX : ActLLTClass
    {
        #region IActLLT
        public int QClearMonitorSymbols()
        {
            lock (mutex)
                SymbolMap.Clear();
            return VSConstants.S_OK;
        }
        /// <summary>
        /// Returns E_FAIL with handle 0 when SymbolMap.Add returns null; otherwise the handle is
        /// the one the map assigned.
        /// </summary>
        public int QAddMonitorSymbol(string address, out int handle)
        {
            handle = 0;
            Symbol symbol;
            lock (mutex)
                symbol = SymbolMap.Add(address);
            if (symbol == null)
                return VSConstants.E_FAIL;
            handle = symbol.Handle;
            return VSConstants.S_OK;
        }
        public int QRemoveMonitorSymbol(int handle)
        {
            lock (mutex)
                return SymbolMap.Remove(handle) ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int QStartMonitor()
        {
            // Each call starts another monitor thread. QStopMonitor ends them all.
            var stopCount = _stop_count;
            // The thread captures the count as it is now, so the next QStopMonitor ends it. For
            // example, two starts at count 0 both end once a stop raises the count to 1, and a
            // start after that captures 1.
            var threadMonitor = new System.Threading.Thread(() => ThreadProcMonitor(stopCount));
            // A background thread does not keep the process alive.
            threadMonitor.IsBackground = true;
            threadMonitor.Start();
            return VSConstants.S_OK;
        }

        public int QStopMonitor()
        {
            // The increment is atomic. Each thread notices it at its next loop check, after
            // finishing the current pass and its 100 ms sleep.
            System.Threading.Interlocked.Increment(ref _stop_count);
            return VSConstants.S_OK;
        }
        /// <summary>
        /// A new callback takes effect on the next pass. Null stops notifications, since the
        /// monitor checks for it before collecting values.
        /// </summary>
        public int QSetEventHandler_DataChange(TORNERIA.Base.DelegateDataChange callback)
        {
            DataChangeEventHandler = callback;
            return VSConstants.S_OK;
        }

        public TORNERIA.Base.DelegateDataChange DataChangeEventHandler { get; set; }

        public int QGetAddressFromHandle(int handle, out string address)
        {
            address = string.Empty;
            if (SymbolMap.ContainsKey(handle))
            {
                address = SymbolMap[handle].Address;
                return VSConstants.S_OK;
            }
            return VSConstants.E_FAIL;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The CPU family checks and GetDeviceNumberingType read this, and QConnect sets it.
        /// </summary>
        public override int ActCpuType
        {
            get
            {
                return base.ActCpuType;
            }
            set
            {
                base.ActCpuType = value;
            }
        }

        public override int ActNetworkNumber
        {
            get
            {
                return base.ActNetworkNumber;
            }
            set
            {
                base.ActNetworkNumber = value;
            }
        }

        public override int ActStationNumber
        {
            get
            {
                return base.ActStationNumber;
            }
            set
            {
                base.ActStationNumber = value;
            }
        }

        public override int ActTimeOut
        {
            get
            {
                return base.ActTimeOut;
            }
            set
            {
                base.ActTimeOut = value;
            }
        }
        #endregion
    }
}
