/*
 * Exposes the S7ProSim simulator to COM callers in three ways: integer-status Q methods,
 * higher-level Ls methods that move raw byte buffers, and a polling monitor for addressed symbols.
 * Each Q method resets the shared static error fields, calls the inherited simulator method, then
 * turns whatever OnConnectionError recorded in the meantime into an int status. Some Q methods
 * also show message boxes depending on Verbosity. The Ls methods chain Q calls and translate their
 * status into LsErrorCode. Monitoring keeps symbols in SymbolMap under mutex, and each
 * QStartMonitor thread polls them while _stop_count still equals the value it captured at start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;

using S7PROSIMLib;

using TORNERIA.Base;

using Base.Utility;

namespace TORNERIA.S7
{
    [ProgId("TORNERIA.S7")]
    [Guid("9606CC6B-6708-45B4-8F60-A7603619DD10")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class DriverS7
    {
        /// <summary>
        /// Success value for the int results; a failure recorded by OnConnectionError is returned
        /// as its own code instead of LSP_E_FAIL.
        /// </summary>
        private const int LSP_S_OK = 0;
        /// <summary>
        /// Generic failure for local checks such as an unknown handle or address; cast to uint it
        /// equals 2147500037, so QGetErrorString maps it to the E_FAIL entry of the code book.
        /// </summary>
        private const int LSP_E_FAIL = -2147467259;

        /// <summary>
        /// Last error reported through OnConnectionError; zero means nothing was recorded since the
        /// last ClearError, and being static it is shared by every DriverS7 instance.
        /// </summary>
        static uint m_nErrCode = 0;
        /// <summary>
        /// Mnemonic and description for m_nErrCode: filled from the code book when the code is
        /// listed there, otherwise left at these defaults, which ClearError restores.
        /// </summary>
        static string m_strErrCode = "UNKNOWN";
        static string m_strErrDescription = "Error Code not Defined In Documentation";
        /// <summary>
        /// Built on first use by InitializeErrorCodeBookOnDemand; keyed by the error code as uint,
        /// with the mnemonic as Item1 and the description as Item2.
        /// </summary>
        private static Dictionary<uint, Tuple<string, string>> m_errorCodeBook = null;
    }

    public partial class DriverS7:
        ILsDriverS7
    {
        /// <summary>
        /// Symbols being monitored, keyed by handle; the monitor thread and the add, remove and
        /// clear calls all use it under mutex.
        /// </summary>
        private SymbolMap SymbolMap;
        /// <summary>
        /// Lock object shared by the COM-facing symbol calls and every monitor thread.
        /// </summary>
        private object mutex;
        // QStopMonitor counts up, and each monitor runs while the count is the one it started with.
        private int _stop_count;
        /// <summary>
        /// Silent suppresses ShowMessageOnDemand and the error box in OnConnectionError; Debug adds
        /// progress boxes and the box shown when a monitor starts.
        /// </summary>
        MessageBoxVerbosity _verbosity;
        /// <summary>
        /// Set only after Connect returns normally, and cleared before Disconnect calls the base.
        /// </summary>
        bool _connected;

        /// <summary>
        /// Subscribes to the simulator's events so that errors land in the static fields GetHResult
        /// reads; the other three handlers only report state, scan mode and scan completion.
        /// </summary>
        public DriverS7()
        {
            SymbolMap = new SymbolMap();
            mutex = new object();

            // Without this subscription GetHResult would always return LSP_S_OK, because
            // OnConnectionError is the only place that sets m_nErrCode to something other than
            // zero.
            this.ConnectionError += OnConnectionError;
            this.PLCSimStateChanged += OnStateChanged;
            this.ScanModeChanged += OnScanModeChanged;
            this.ScanFinished += OnScanFinished;
        }

        #region monitor

        /// <summary>
        /// Polls every symbol about every 100 ms until QStopMonitor and pushes only changed values
        /// to DataChangeEventHandler in one batch per pass.
        /// </summary>
        void ThreadProcMonitor( int stopCount )
        {
            try
            {
                // The box is modal, so this thread waits until it is dismissed before making its
                // first pass.
                if( Verbosity == MessageBoxVerbosity.Debug )
                    System.Windows.Forms.MessageBox.Show("Entering monitor cycle");

                // Repeated QStartMonitor calls without a stop can leave several threads running;
                // they all hold the same stopCount, so one increment ends all of them.
                while( _stop_count == stopCount )
                {
                    bool lockTaken = false;

                    try
                    {
                        // The lockTaken form lets the finally release mutex only if it was
                        // actually acquired.
                        System.Threading.Monitor.Enter(mutex, ref lockTaken);

                        // Filled in parallel, so index i of both lists describes the same symbol.
                        var handles = new List<int>();
                        var values = new List<object>();

                        foreach( var item in this.SymbolMap )
                        {
                            var symbol = item.Value;

                            // Null means the value equals the last one seen, so only changes are
                            // collected; the read also updates the symbol's OldValue.
                            var newValue = symbol.ReadNewValue(this);

                            if( newValue != null )
                            {
                                // Without a handler the symbols are still read and OldValue still
                                // updated, so changes made during that time are never reported
                                // later.
                                if( this.DataChangeEventHandler != null )
                                {
                                    handles.Add(item.Key);
                                    values.Add(newValue);
                                }
                            }
                        }

                        if( this.DataChangeEventHandler != null )
                        {
                            if( handles.Count > 0 )
                            {
                                // The arrays are held in object locals so they can be passed to
                                // the handler's ref object parameters.
                                object _handles = handles.ToArray();
                                object _values = values.ToArray();

                                // The handler runs on this monitor thread while mutex is still
                                // held.
                                this.DataChangeEventHandler(handles.Count, ref _handles, ref _values);
                            }
                        }

                        // The pause happens inside the lock, so symbols added, removed or cleared
                        // from other threads take effect only between passes.
                        System.Threading.Thread.Sleep(100);
                    }
                    finally
                    {
                        if( lockTaken )
                        {
                            System.Threading.Monitor.Exit(mutex);
                        }
                    }
                }
            }
            catch( Exception )
            {
                // Writes an empty trace line and rethrows, which ends this monitor thread with the
                // exception.
                System.Diagnostics.Trace.WriteLine("");

                throw;
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Returns hr unchanged in every case and only decides whether to show a box: nothing when
        /// Silent, the progress text in Debug on success, and the code book text on failure only
        /// when no progress text was passed. Every caller in this file passes a progress text, so
        /// failures there are shown only by OnConnectionError.
        /// </summary>
        int ShowMessageOnDemand( int hr, string messageProgress = null )
        {
            // 성공하든 실패하든 영향을 끼치지 않는 경우
            if( Verbosity == MessageBoxVerbosity.Silent )
            {
                return hr;
            }

            // 함수 이름을 알아내기 위해서
            var trace = new System.Diagnostics.StackTrace(0, true);
            // Frame 1 is the direct caller, such as QConnect or InternalSetState, and its name
            // titles the box.
            string methodName = trace.GetFrames()[1].GetMethod().Name;

            // 성공하면서 진행여부 메세지가 주어진 경우
            if( hr == LSP_S_OK )
            {
                if( Verbosity == MessageBoxVerbosity.Debug )
                {
                    if( messageProgress != null )
                    {
                        System.Windows.Forms.MessageBox.Show(messageProgress, methodName);
                    }
                }
            }
            // 실패한 경우
            else
            {
                // hr 에 대한 진행 여부를 알지 못하는 경우
                if( messageProgress == null )
                {
                    string errorstring;

                    // hr 에 대한 진행 여부를 알려줄 문자열을 구하지 못한 경우
                    // 이런 경우에는 의미가 없는 hr 이란 뜻이다
                    // S_OK 이 경우에도 문자열을 구할 수 없다
                    if ( QGetErrorString(hr, out errorstring) != LSP_S_OK )
                    {
                        // Reached when hr is not in the code book, so the box has no code text to
                        // show.
                        System.Windows.Forms.MessageBox.Show(
                            "Some problem for COM interfaces."
                            , methodName);

                        return hr;
                    }

                    // hr 에 대한 진행여부 문자열을 얻은 경우
                    var caption = string.Format("{0}()@{1}", methodName, this.ModuleName);
                    System.Windows.Forms.MessageBox.Show(errorstring, caption);
                }
            }

            return hr;
        }
        #endregion
        #region IPrsimScript
        /// <summary>
        /// Handles of the cleared symbols are not reused, because Symbol takes them from a counter
        /// that only increases.
        /// </summary>
        public int QClearMonitorSymbols()
        {
            lock( mutex )
            {
                SymbolMap.Clear();
            }
            return LSP_S_OK;
        }

        /// <summary>
        /// Returns LSP_E_FAIL with handle 0 when the address is already monitored or does not start
        /// with Q or M; for example, "Q4.2" yields a new handle for output byte 4, bit 2.
        /// </summary>
        public int QAddMonitorSymbol( string address, out int handle )
        {
            handle = 0;

            Symbol symbol;
            lock( mutex )
            {
                symbol = SymbolMap.Add(address);
            }
            if( symbol == null )
            {
                return LSP_E_FAIL;
            }

            handle = symbol.Handle;
            return LSP_S_OK;
        }

        /// <summary>
        /// Fails for a handle that is not in the map, including one that was already removed or
        /// cleared.
        /// </summary>
        public int QRemoveMonitorSymbol( int handle )
        {
            lock( mutex )
            {
                return SymbolMap.Remove(handle) ? LSP_S_OK : LSP_E_FAIL;
            }
        }

        /// <summary>
        /// Each call starts a new polling thread, which runs until QStopMonitor; it is a
        /// background thread, so it does not keep the process alive.
        /// </summary>
        public int QStartMonitor()
        {
            // Captured before the thread starts, so a QStopMonitor that comes after this line
            // stops the new thread even if it has not made a pass yet.
            var stopCount = _stop_count;
            var threadMonitor = new System.Threading.Thread(() => { ThreadProcMonitor(stopCount); });
            threadMonitor.IsBackground = true;
            threadMonitor.Start();

            return LSP_S_OK;
        }

        /// <summary>
        /// Every running monitor thread ends after its current pass.
        /// </summary>
        public int QStopMonitor()
        {
            System.Threading.Interlocked.Increment(ref _stop_count);
            return LSP_S_OK;
        }

        /// <summary>
        /// The monitor checks the handler on every pass, so a new callback takes effect on the next
        /// pass; setting null stops reporting while polling goes on.
        /// </summary>
        public int QSetEventHandler_DataChange( DelegateDataChange callback )
        {
            this.DataChangeEventHandler = callback;
            return LSP_S_OK;
        }

        #endregion

        public DelegateDataChange DataChangeEventHandler { get; set; }

        /// <summary>
        /// For an unknown handle, address stays empty and the result is LSP_E_FAIL.
        /// </summary>
        public int QGetAddressFromHandle( int handle, out string address )
        {
            address = string.Empty;

            if( this.SymbolMap.ContainsKey(handle) )
            {
                address = this.SymbolMap[handle].Address;
                return LSP_S_OK;
            }

            return LSP_E_FAIL;
        }
    }

    #region NEW LSF API

    public partial class DriverS7
    {
        #region IBaseDriver members

        public MessageBoxVerbosity Verbosity
        {
            get
            {
                return _verbosity;
            }
            set
            {
                this._verbosity = value;
            }
        }

        /// <summary>
        /// Used as the module part of the captions built in ShowMessageOnDemand.
        /// </summary>
        public string ModuleName
        {
            get { return "S7PROSim"; }
        }

        public bool Connected
        {
            get { return this._connected; }
            protected set { this._connected = value; }
        }
        #endregion

        #region IDriverS7 members
        /// <summary>
        /// Returns what OnConnectionError recorded during Connect, or LSP_S_OK if nothing was
        /// recorded; the progress box appears only in Debug verbosity and only on success.
        /// </summary>
        public int QConnect()
        {
            // Clearing first keeps an error from an earlier call from being returned as this
            // call's status.
            ClearError();

            this.Connect();

            int hr = GetHResult();

            ShowMessageOnDemand(hr, "Connected!!");

            return hr;
        }

        public int QDisconnect()
        {
            ClearError();

            this.Disconnect();

            int hr = GetHResult();

            ShowMessageOnDemand(hr, "Disconnected!!");
            return hr;
        }

        /// <summary>
        /// Accepts exactly "RUN", "RUN_P" or "STOP", with matching case; anything else shows a box
        /// whatever the Verbosity and returns LSP_E_FAIL without calling the simulator.
        /// </summary>
        public int QSetState( string state )
        {
            if( state == "RUN" || state == "RUN_P" || state == "STOP" )
            {
                return InternalSetState(state);
            }

            System.Windows.Forms.MessageBox.Show("Invalid argument" + state);

            return LSP_E_FAIL;
        }

        /// <summary>
        /// Shared by QSetState and the three fixed-state methods, so all of them report through the
        /// same progress text.
        /// </summary>
        private int InternalSetState( string state )
        {
            ClearError();

            SetState(state);

            int hr = GetHResult();

            ShowMessageOnDemand(hr, "State changed to " + state);
            return hr;
        }

        public int QSetStateStop()
        {
            return InternalSetState("STOP");
        }

        public int QSetStateRun()
        {
            return InternalSetState("RUN");
        }

        public int QSetStateRunP()
        {
            return InternalSetState("RUN_P");
        }

        public int QGetState( ref string state )
        {
            ClearError();

            // The state is stored before the status is read, so the caller's string is overwritten
            // even when an error was recorded.
            state = this.GetState();

            return GetHResult();
        }

        /// <summary>
        /// Same pattern as the other reads and writes below: clear the error, forward to the
        /// simulator, and return the recorded status.
        /// </summary>
        public int QWriteInputPoint( int nByte, int nBit, ref object pData )
        {
            ClearError();

            this.WriteInputPoint(nByte, nBit, ref pData);

            return GetHResult();
        }

        public int QReadOutputPoint( int nByte, int nBit, PointDataTypeConstants eDataType, ref object pData )
        {
            ClearError();

            this.ReadOutputPoint(nByte, nBit, eDataType, ref pData);

            return GetHResult();
        }

        public int QWriteDataBlockValue( int BlockNumber, int ByteIndex, int BitIndex, ref object pData )
        {
            ClearError();
            this.WriteDataBlockValue(BlockNumber, ByteIndex, BitIndex, ref pData);

            return GetHResult();
        }

        public int QReadDataBlockValue( int nBlock, int nByte, int nBit, PointDataTypeConstants DataType, ref object pData )
        {
            ClearError();

            this.ReadDataBlockValue(nBlock, nByte, nBit, DataType, ref pData);

            return GetHResult();
        }

        public int QWriteFlagValue( int nByte, int nBit, ref object pData )
        {
            ClearError();

            this.WriteFlagValue(nByte, nBit, ref pData);

            return GetHResult();
        }

        public int QReadFlagValue( int nByte, int nBit, PointDataTypeConstants eDataType, ref object pData )
        {
            ClearError();

            this.ReadFlagValue(nByte, nBit, eDataType, ref pData);

            return GetHResult();
        }

        public int QWriteInputImage( int nStart, ref object pData )
        {
            ClearError();

            this.WriteInputImage(nStart, ref pData);

            return GetHResult();
        }

        public int QReadOutputImage( int nStart, int nElementsToRead, ImageDataTypeConstants eDataType, ref object pData )
        {
            ClearError();

            this.ReadOutputImage(nStart, nElementsToRead, eDataType, ref pData);

            return GetHResult();
        }

        /// <summary>
        /// The box text uses the enum member's name, for example "ScanMode changed to
        /// S7EMU_SCANMODE_SETSCANTIME".
        /// </summary>
        public int QSetScanMode( ScanModeConstants newVal )
        {
            ClearError();

            this.SetScanMode(newVal);

            int hr = GetHResult();

            ShowMessageOnDemand(
                hr
                , "ScanMode changed to " + newVal);
            return hr;
        }
        #endregion

        #region MonitorScan callback

        /// <summary>
        /// Shows a box on every state change, whatever the Verbosity.
        /// </summary>
        static void OnStateChanged( string newState )
        {
            System.Windows.Forms.MessageBox.Show(string.Format("PLCSim state changed to {0}", newState));
        }

        /// <summary>
        /// Only traced, unlike the state-change and scan-finished handlers, which show boxes.
        /// </summary>
        static void OnScanModeChanged( string mode )
        {
            System.Diagnostics.Trace.WriteLine(string.Format("PLCSim scan mode changed to {0}", mode));
        }

        static void OnScanFinished( object obj )
        {
            System.Windows.Forms.MessageBox.Show("SScan Finished");
        }
        #endregion

        /// <summary>
        /// Casts the stored uint back to int; for example, 2147746309 becomes -2147220987, which is
        /// the int that OnConnectionError received.
        /// </summary>
        static int GetHResult()
        {
            if ( m_nErrCode != 0)
            {
                return (int)m_nErrCode;
            }

            return LSP_S_OK;
        }

        /// <summary>
        /// The fields are static, so this reset and the later GetHResult see errors from every
        /// DriverS7 instance.
        /// </summary>
        private static void ClearError()
        {
            m_nErrCode = 0;
            m_strErrCode = "UNKNOWN";
            m_strErrDescription = "Error Code not Defined In Documentation";
        }

        /// <summary>
        /// Called before every lookup; the table is filled only while it is still null.
        /// </summary>
        private static void InitializeErrorCodeBookOnDemand()
        {
            if ( m_errorCodeBook == null )
            {
                m_errorCodeBook = new Dictionary<uint, Tuple<string, string>>();

                // Keys are uint, so callers cast int codes to uint before they look one up.
                m_errorCodeBook.Add(2147746309, new Tuple<string, string>("PS_E_BADBITNDX", "Bit index is invalid"));
                m_errorCodeBook.Add(2147746306, new Tuple<string, string>("PS_E_BADBYTECOUNT", "Size of data array is invalid for given start byte index"));
                m_errorCodeBook.Add(2147746305, new Tuple<string, string>("PS_E_BADBYTENDX", "Byte index is invalid"));
                m_errorCodeBook.Add(2147746310, new Tuple<string, string>("PS_E_BADTYPE", "Invalid data type"));
                m_errorCodeBook.Add(2147746311, new Tuple<string, string>("PS_E_INVALIDCALLBACK", "Invalid callback"));
                m_errorCodeBook.Add(2147746312, new Tuple<string, string>("PS_E_INVALIDDISPATCH", "Invalid dispatch"));
                m_errorCodeBook.Add(2147746323, new Tuple<string, string>("PS_E_INVALIDINPUT", "Invalid input"));
                m_errorCodeBook.Add(2147746315, new Tuple<string, string>("PS_E_INVALIDSCANTYPE", "Invalid scan type, must be one of the ScanModeConstansts"));
                m_errorCodeBook.Add(2147746324, new Tuple<string, string>("PS_E_MAXINSTANCE", "Maximum number of open S7-PLCSIM instances reached"));
                m_errorCodeBook.Add(2147746316, new Tuple<string, string>("PS_E_MODENOTPOSSIBLE", "S7-PLCSIM could not set the specified operating mode"));
                m_errorCodeBook.Add(2147746319, new Tuple<string, string>("PS_E_NOTALLREADSWORKED", "Not all read operations were successful"));
                m_errorCodeBook.Add(2147746320, new Tuple<string, string>("PS_E_NOTALLWRITESWORKED", "Not all write operations were successful"));
                m_errorCodeBook.Add(2147746321, new Tuple<string, string>("PS_E_NOTCONNECTED", "S7ProSim is not connected to S7-PLCSIM"));
                m_errorCodeBook.Add(2147746317, new Tuple<string, string>("PS_E_NOTIFICATION_EXIST", "S7ProSim is already registered for notification"));
                m_errorCodeBook.Add(2147746313, new Tuple<string, string>("PS_E_NOTREGISTERED", "S7ProSim is not registered for callbacks from S7-PLCSIM"));
                m_errorCodeBook.Add(2147746314, new Tuple<string, string>("PS_E_NOTSINGLESCAN", "Single scan program execution is not set in S7-PLCSIM"));
                m_errorCodeBook.Add(2147746318, new Tuple<string, string>("PS_E_PLCNOTRUNNING", "S7-PLCSIM is not running"));
                m_errorCodeBook.Add(2147746322, new Tuple<string, string>("PS_E_POWEROFF", "S7-PLCSIM is powered off"));
                m_errorCodeBook.Add(2147746307, new Tuple<string, string>("PS_E_READFAILED", "Read operation failed"));
                m_errorCodeBook.Add(2147746308, new Tuple<string, string>("PS_E_WRITEFAILED", "Write operation failed"));
                m_errorCodeBook.Add(2147500037, new Tuple<string, string>("E_FAIL", "Unspecified error"));
                m_errorCodeBook.Add(2147516418, new Tuple<string, string>("E_INVALID_STATE", "Invalid state"));
                m_errorCodeBook.Add(2147680515, new Tuple<string, string>("STG_E_CANTSAVE", "Cannot save"));
            }
        }

        /// <summary>
        /// Records the simulator's error as the current status. Codes not in the book keep the
        /// default mnemonic and description. A trace line is always written, and unless Verbosity
        /// is Silent a box shows the code with its text.
        /// </summary>
        private void OnConnectionError( string controlEngine, int error )
        {
            InitializeErrorCodeBookOnDemand();
            ClearError();

            // Stored as uint so that negative int codes match the book's keys.
            m_nErrCode = (uint)error;
            if ( m_errorCodeBook.ContainsKey( m_nErrCode ) )
            {
                m_strErrCode = m_errorCodeBook[m_nErrCode].Item1;
                m_strErrDescription = m_errorCodeBook[m_nErrCode].Item2;
            }

            System.Diagnostics.Trace.TraceError(string.Format("PLCSim engine {0} Error {1} - [{2}] {3}", controlEngine, error, m_strErrCode, m_strErrDescription));

            if ( Verbosity != MessageBoxVerbosity.Silent )
            {
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(0, true);
                // The caption uses the name of the method four frames above this handler on the
                // current stack.
                string methodName = trace.GetFrames()[4].GetMethod().Name;

                var caption = string.Format("{0}()@{1}", methodName, controlEngine);

                var msg = string.Format("Error Code = {0}({1})\n\n{2}", error, m_strErrCode, m_strErrDescription);

                System.Windows.Forms.MessageBox.Show(msg, caption);
            }
        }

        /// <summary>
        /// Produces "MNEMONIC:description", for example "PS_E_BADBITNDX:Bit index is invalid"; a
        /// code missing from the book leaves errorString null and returns LSP_E_FAIL.
        /// </summary>
        public int QGetErrorString(int _errorCode, out string errorString)
        {
            InitializeErrorCodeBookOnDemand();

            var errorCode = (uint)_errorCode;

            errorString = null;
            if (m_errorCodeBook.ContainsKey(errorCode))
            {
                errorString = string.Format("{0}:{1}"
                    , m_errorCodeBook[errorCode].Item1
                    , m_errorCodeBook[errorCode].Item2
                    );

                return LSP_S_OK;
            }

            return LSP_E_FAIL;
        }
    #endregion
        #region lsf

        /// <summary>
        /// Connects, switches to RUN_P, then sets the scan mode. It stops at the first failing
        /// step, so hr holds that step's status and the earlier steps stay in effect.
        /// </summary>
        public LsErrorCode LsConnect(ref int hr)
        {
            hr = this.QConnect();
            if (hr == LSP_S_OK)
            {
                hr = this.QSetStateRunP();
                if (hr == LSP_S_OK)
                {
                    hr = this.QSetScanMode(ScanModeConstants.S7EMU_SCANMODE_SETSCANTIME);
                    if (hr == LSP_S_OK)
                    {
                        return LsErrorCode.NoError;
                    }
                }
            }

            return LsErrorCode.S7PlsimCallFailed;
        }

        public LsErrorCode LsDisconnect(ref int hr)
        {
            hr = this.QDisconnect();
            if (hr != LSP_S_OK)
            {
                return LsErrorCode.S7PlsimCallFailed;
            }

            return LsErrorCode.NoError;
        }

        /// <summary>
        /// Accepts only "Q", read as one output-image block, and "M", read one flag byte at a time;
        /// any other address returns InvalidMemoryAddress without assigning hr.
        /// </summary>
        public void LsReadDevice(ref int hr, string address, int byteIndex, int byteLength, IntPtr hBuffer, ref LsErrorCode nErrCode)
        {
            nErrCode = LsErrorCode.NoError;
            if ( address != "Q" && address != "M" )
            {
                nErrCode = LsErrorCode.InvalidMemoryAddress;
                return;
            }

            object data;

            if( address == "Q" )
            {
                // Sized to byteLength and passed by ref as the target of the read.
                data = new byte[byteLength];

                hr = this.QReadOutputImage(byteIndex, byteLength, ImageDataTypeConstants.S7EMU_IMGDT_BYTE, ref data);

                hBuffer = global::Base.Utility.ByteArrayUtil.FillBytePtrBufferWithObject(hBuffer, data);
            }
            else // M
            {
                // Each flag is read at bit 0 with the BYTE type, so byteLength 3 from byteIndex 10
                // reads flag bytes 10, 11 and 12.
                var flagByte = byteIndex;
                for (var i = 0; i < byteLength; i++)
                {
                    data = (byte)0;

                    hr = this.QReadFlagValue(flagByte, 0, PointDataTypeConstants.S7EMU_PTDT_BYTE, ref data);
                    // The first failed flag stops the read, and its hr is the result.
                    if( hr != LSP_S_OK )
                        break;

                    // hBuffer is advanced only by whatever FillBytePtrBufferWithObject returns.
                    hBuffer = global::Base.Utility.ByteArrayUtil.FillBytePtrBufferWithObject(hBuffer, data);

                    ++flagByte;
                }
            }
            
            // With "M" and byteLength 0 the loop never runs, so hr keeps the caller's value and
            // that value decides the result.
            if( hr == LSP_S_OK )
            {
                nErrCode = LsErrorCode.NoError;
                return;
            }

            nErrCode = LsErrorCode.S7PlsimCallFailed;
            return;
        }

        /// <summary>
        /// Counterpart of LsReadDevice for writes: "I" writes the input image from byteIndex in one
        /// call, and "M" writes flag bytes one at a time; the call is traced before the address is
        /// checked.
        /// </summary>
        public void LsWriteDevice(ref int hr, string address, int byteIndex, int byteLength, IntPtr hBuffer, ref LsErrorCode nErrCode)
        {
            nErrCode = LsErrorCode.NoError;

            System.Diagnostics.Trace.WriteLine(
                string.Format("LsWriteDevice({0}, {1}, {2})", address, byteIndex, byteLength));

            if (address != "I" && address != "M")
            {
                nErrCode = LsErrorCode.InvalidMemoryAddress;
                return;
            }

            if(address == "I")
            {
                object data = ByteArrayUtil.ToBytes(hBuffer, byteLength);
                hr = this.QWriteInputImage(byteIndex, ref data);
            }
            else // map M
            {
                var flagByte = byteIndex;
                for( var i = 0; i < byteLength; i++ )
                {
                    // Built from one byte at hBuffer's current position, which advances by 1 only
                    // after a successful write.
                    object data = DriverBase.CreateObjectWithBuffer( LsBufferLengthConstants.BYTE1, hBuffer );

                    hr = this.QWriteFlagValue(flagByte, 0, ref data);
                    // The first failed flag stops the write, and its hr is the result.
                    if( hr != LSP_S_OK )
                        break;

                    hBuffer = hBuffer.IncrementIntPtr(1);

                    ++flagByte;
                }
            }

            // As in LsReadDevice, "M" with byteLength 0 leaves the caller's hr in charge of the
            // result.
            if( hr == LSP_S_OK )
            {
                nErrCode = LsErrorCode.NoError;
                return;
            }

            nErrCode = LsErrorCode.S7PlsimCallFailed;
            return;
        }

        /// <summary>
        /// Reads length bytes from the data block one at a time into a managed array and copies
        /// them to hBuffer only after all reads succeed; the first failure returns early and this
        /// method leaves hBuffer untouched.
        /// </summary>
        public void LsReadDataBlock(ref int hr
            , int blockIndex
            , int byteIndex
            , int length
            , IntPtr hBuffer
            , ref LsErrorCode nErrCode)
        {
            nErrCode = LsErrorCode.NoError;

            byte[] buffer = new byte[length];

            for (var i = 0; i < length; i++)
            {
                object data = (byte)0;

                hr = this.QReadDataBlockValue(blockIndex, byteIndex + i, 0, PointDataTypeConstants.S7EMU_PTDT_BYTE, ref data);
                if (hr != LSP_S_OK)
                {
                    nErrCode = LsErrorCode.S7PlsimCallFailed;
                    return;
                }

                buffer[i] = (byte)data;
            }

            // The return value is not needed because hBuffer is not used again.
            global::Base.Utility.ByteArrayUtil.FillBytePtrBufferWithObject(hBuffer, buffer);

            // Failures have already returned, so this branch is taken unless length is 0, in which
            // case the caller's hr decides.
            if( hr == LSP_S_OK )
            {
                nErrCode = LsErrorCode.NoError;
                return;
            }

            nErrCode = LsErrorCode.S7PlsimCallFailed;
            return;
        }

        /// <summary>
        /// Write Block 메모리
        /// 
        /// 각각 2Byte 씩 쓰는데, 스트링은 스트링 길이가 홀수가 되는 문제점을 유발하므로 
        /// 스트링 외에 다른 타입을 2Byte 씩 쓰도록 작성되어 있지 않으므로 사용하도록 
        /// 주의 해야하는 함수
        /// </summary>
        /// <param name="hr"></param>
        /// <param name="blockIndex"></param>
        /// <param name="byteIndex"></param>
        /// <param name="length"></param>
        /// <param name="hBuffer"></param>
        /// <param name="nErrCode"></param>
        public unsafe void LsWriteDataBlock(ref int hr
            , int blockIndex
            , int byteIndex
            , int length
            , IntPtr hBuffer
            , ref LsErrorCode nErrCode)
        {
            // With length 0 nothing is written, hr is left as passed, and the result stays
            // NoError.
            nErrCode = LsErrorCode.NoError;
            // Reads the caller's memory directly, so hBuffer must point to at least length
            // readable bytes.
            byte* src = (byte*)hBuffer;

            // 2Byte 씩 복사
            for( var i = 0; i < (length / 2); i++ )
            {
                // Each pair of bytes is written at byteIndex, byteIndex+2, ...; e.g. length 5
                // writes two pairs at +0 and +2, then one byte at +4.
                object data = DriverBase.CreateObjectWithBuffer( LsBufferLengthConstants.DWORD1, (IntPtr)src );

                // point to next source 2Byte
                src += 2;

                hr = this.QWriteDataBlockValue(blockIndex, byteIndex + (i * 2), 0, ref data);
                if (hr != LSP_S_OK)
                {
                    nErrCode = LsErrorCode.S7PlsimCallFailed;
                    return;
                }
            }

            // For odd lengths the last byte goes out as a single byte.
            if ( (length % 2) != 0 )
            {
                // After the loop, src points at offset length - 1, which is the one byte left
                // over.
                object data = *src;

                // Unlike in the loop, a failure here does not return early, but it is the last
                // step anyway.
                hr = QWriteDataBlockValue(blockIndex, byteIndex + length - 1, 0, ref data);
                if (hr != LSP_S_OK)
                    nErrCode = LsErrorCode.S7PlsimCallFailed;
            }
        }

        /// <summary>
        /// Converts QGetErrorString's status into LsErrorCode; errorString is null when the code is
        /// not in the book.
        /// </summary>
        public LsErrorCode LsGetVendorSpecificErrorString( int errorCode, out string errorString )
        {
            int hr = QGetErrorString(errorCode, out errorString);

            if (hr != LSP_S_OK)
            {
                return LsErrorCode.S7PlsimCallFailed;
            }

            return LsErrorCode.NoError;
        }
        #endregion
    }

    #region S7ProSim
    public partial class DriverS7:
        S7ProSimClass
    {
        #region method

        /// <summary>
        /// This override and the ones below forward to S7ProSimClass unchanged; only Connect and
        /// Disconnect add anything, by keeping Connected up to date.
        /// </summary>
        public override void BeginScanNotify()
        {
            base.BeginScanNotify();
        }

        public override void Connect()
        {
            base.Connect();

            // Set after base.Connect, so a connect that throws leaves Connected false.
            this._connected = true;
        }

        public override void ConnectExt( int InstanceNumber )
        {
            base.ConnectExt(InstanceNumber);
        }

        public override void Continue()
        {
            base.Continue();
        }

        public override void Disconnect()
        {
            // Cleared before the base call, so Connected is false even if disconnecting throws.
            this._connected = false;

            base.Disconnect();
        }

        public override void EndScanNotify()
        {
            base.EndScanNotify();
        }

        public override void ExecuteNmsScan( int MsNumber )
        {
            base.ExecuteNmsScan(MsNumber);
        }

        public override void ExecuteNScans( int NScanNumber )
        {
            base.ExecuteNScans(NScanNumber);
        }

        public override void ExecuteSingleScan()
        {
            base.ExecuteSingleScan();
        }

        public override PauseStateConstants GetPauseState()
        {
            return base.GetPauseState();
        }

        public override ScanModeConstants GetScanMode()
        {
            return base.GetScanMode();
        }

        public override RestartSwitchPositionConstants GetStartUpSwitch()
        {
            return base.GetStartUpSwitch();
        }

        public override string GetState()
        {
            return base.GetState();
        }

        public override void HotStartWithSavedValues( int val )
        {
            base.HotStartWithSavedValues(val);
        }

        public override void Pause()
        {
            base.Pause();
        }

        public override void ReadDataBlockValue( int BlockNum, int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData )
        {
            base.ReadDataBlockValue(BlockNum, ByteIndex, BitIndex, DataType, ref pData);
        }

        public override void ReadFlagValue( int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData )
        {
            base.ReadFlagValue(ByteIndex, BitIndex, DataType, ref pData);
        }

        public override void ReadOutputImage( int StartIndex, int ElementsToRead, ImageDataTypeConstants DataType, ref object pData )
        {
            base.ReadOutputImage(StartIndex, ElementsToRead, DataType, ref pData);
        }

        public override void ReadOutputPoint( int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData )
        {
            base.ReadOutputPoint(ByteIndex, BitIndex, DataType, ref pData);
        }

        public override void SavePLC( string FileName )
        {
            base.SavePLC(FileName);
        }

        public override void SetScanMode( ScanModeConstants newVal )
        {
            base.SetScanMode(newVal);
        }

        public override void SetStartUpSwitch( RestartSwitchPositionConstants postion )
        {
            base.SetStartUpSwitch(postion);
        }

        public override void SetState( string newVal )
        {
            base.SetState(newVal);
        }

        public override void StartPLCSim( string plcFile )
        {
            base.StartPLCSim(plcFile);
        }

        public override void StartPLCSimExt( string plcFile )
        {
            base.StartPLCSimExt(plcFile);
        }

        public override void WriteDataBlockValue( int BlockNum, int ByteIndex, int BitIndex, ref object pData )
        {
            base.WriteDataBlockValue(BlockNum, ByteIndex, BitIndex, ref pData);
        }

        public override void WriteFlagValue( int ByteIndex, int BitIndex, ref object pData )
        {
            base.WriteFlagValue(ByteIndex, BitIndex, ref pData);
        }

        public override void WriteInputImage( int StartIndex, ref object pData )
        {
            base.WriteInputImage(StartIndex, ref pData);
        }

        public override void WriteInputPoint( int ByteIndex, int BitIndex, ref object pData )
        {
            base.WriteInputPoint(ByteIndex, BitIndex, ref pData);
        }
        #endregion
    }
    #endregion

}
