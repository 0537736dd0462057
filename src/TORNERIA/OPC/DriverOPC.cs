/*
 * Wraps an OPC Automation server object behind COM-callable methods. These connect and disconnect,
 * list OPC servers on a host, browse branches and leaves, create groups, add items and read or
 * write them; the Q methods report HRESULT codes and turn exceptions into an error string holding
 * the message and stack trace. Item handles are cached per group and item name, so repeated access
 * does not add the item again, and group data-change events update cached item values before being
 * passed on to any registered callbacks. The Ls methods build on one group, LsOpcGroup, created by
 * LsConnectLocal. They expand a start address such as Arr[0][1] into one tag per element and copy
 * values between those tags and a raw memory buffer. A separate poll monitor runs on background
 * threads, reading the symbols in SymbolMap every 100 ms under mutex, and stops when QStopMonitor
 * bumps _stop_count.
 */
using System;
using OPCAutomation;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio;
using System.Net;
using Base.Utility;
using System.Windows.Forms;
using TORNERIA.Base;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace TORNERIA.OPC
{
	[
		ProgId("TORNERIA.OPC.Kepware"),
		Guid("68953256-E5D4-4CCC-8480-4EF476FC6486"), 
		ClassInterface(ClassInterfaceType.None)
    ]
    public partial class DriverOPC : ILsDriverOPC, IDriverOPC, IBaseDriver
    {

        /// <summary>
        /// Symbols polled by the monitor, keyed by the int handle that QAddMonitorSymbol hands out.
        /// Adds, removes, clears and each monitor pass all take mutex, so a pass never sees the map
        /// change halfway through.
        /// </summary>
        SymbolMap SymbolMap = new SymbolMap();

        /// <summary>
        /// Controls the message boxes: dontShow suppresses those from the ShowMessage helpers, and
        /// showFull also adds progress boxes in the monitor loop and in the data-change handler.
        /// </summary>
        MessageBoxVerbosity _verbosity;
        /// <summary>
        /// Set by QConnect only after Connect returns without throwing, and cleared by QDisconnect
        /// only after Disconnect succeeds.
        /// </summary>
        bool _connected;
        //An instance of the OPC Automation Component.
        OPCAutomation.OPCServer KepServer = new OPCAutomation.OPCServer();

        //A dictionary to store all of the groups which are created on the local machine.
        protected System.Collections.Generic.Dictionary<string, OPCGroup>
        GroupDictionary = new Dictionary<string, OPCGroup>();

        /// <summary>
        /// Lock shared by the monitor pass, the symbol map edits and LsDisconnect, so none of them
        /// runs in the middle of a pass.
        /// </summary>
        object mutex = new object();
        // QStopMonitor counts up, and each monitor runs while the count is the one it started with.
        int _stop_count;

        /// <summary>
        /// Each of these handler fields holds a single callback set by its QSetEventHandler method,
        /// so a later setter call replaces the earlier callback instead of adding a second one.
        /// </summary>
        DIOPCGroupEvent_AsyncCancelCompleteEventHandler
            GroupEventRaw_AsyncCancelComplete ;
        /// <summary>
        /// Receives the group's data-change arrays exactly as the server passed them, after the
        /// cached item values have been updated.
        /// </summary>
        DIOPCGroupEvent_DataChangeEventHandler
            GroupEventRaw_DataChangeEventHandler;
        DIOPCGroupEvent_AsyncWriteCompleteEventHandler
                GroupEventRaw_AsyncWriteCompleteEventHandler;
        DIOPCGroupEvent_AsyncReadCompleteEventHandler
                GroupEventRaw_AsyncReadCompleteEventHandler;
        /// <summary>
        /// Receives the same data-change arrays as the raw handler, but through object-typed ref
        /// parameters.
        /// </summary>
        DelegateOpcDataChange GroupEventCustom_DataChangeEventHandler;

        //A global dictionary of method calls and descriptions.
        protected Dictionary<string, Handles> Item2HandleDictionary =
            new Dictionary<string, Handles>();

        /// <summary>
        /// Maps the client handle chosen in GetItemHandles to its cached Item, so
        /// KepGroup_DataChange can find the item behind each handle in an event and store its new
        /// value.
        /// </summary>
        protected Dictionary<int, Item> ClientHandle2ItemDictionary =
            new Dictionary<int, Item>();

        /// <summary>
        /// Poll loop for monitored symbols, waking every 100 ms. Each pass collects the symbols
        /// whose ReadNewValue returns non-null. It reports them in one DataChangeEventHandler call,
        /// with parallel handle and value arrays. The loop ends after QStopMonitor, or by an
        /// exception, which is rethrown on this worker thread.
        /// </summary>
        private void ThreadProcMonitor(int stopCount)  // thread procedure
        {
            // MessageBox.Show blocks, so with showFull the worker waits here until the box is
            // dismissed before polling starts.
            if (Verbosity == MessageBoxVerbosity.showFull)
                MessageBox.Show("Entering monitor cycle");
            try
            {
                // The captured count stays fixed for this thread; once QStopMonitor increments
                // _stop_count this test fails, so the loop ends after at most one more pass and
                // one 100 ms sleep.
                while (_stop_count == stopCount)
                {
                    // The whole pass, including the callback, runs inside the lock. Symbol changes
                    // from other threads wait for it, while calls made from the callback on this
                    // same thread re-enter the lock freely.
                    lock(mutex)
                    {
                        List<int> handles = new List<int>();
                        List<object> values = new List<object>();
                        foreach (KeyValuePair<int,Symbol> kvp in SymbolMap )
                        {
                            // A non-null result counts as a change; when no DataChangeEventHandler
                            // is set, symbols are still read but nothing is collected.
                            object o = kvp.Value.ReadNewValue(this);

                            if( null != o &&
                                null != DataChangeEventHandler)
                            {
                                handles.Add(kvp.Key);
                                values.Add(o);
                            }
                        }

                        if( null != DataChangeEventHandler &&
                            handles.Count > 0)
                        {
                            // Arrays go into object locals because the delegate takes them by ref.
                            // For example, if symbols 3 and 7 changed, the call gets count 2,
                            // handles {3, 7} and their values in the same order.
                            object oHandles = handles.ToArray();
                            object oValues = values.ToArray();
                            DataChangeEventHandler(
                                handles.Count ,
                                ref oHandles,
                                ref oValues);
                        }
                    }
                    // Sleeping outside the lock lets other threads add or remove symbols between
                    // passes.
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (System.Exception)
            {
                System.Diagnostics.Trace.WriteLine("");
                // A bare throw keeps the original stack trace. Because this is the thread's
                // outermost frame, the exception is left unhandled on the worker thread.
                throw;
            }
        }

        /// <summary>
        /// Shows the text unless verbosity is dontShow, then returns nDesiredReturn when given,
        /// else 0 (S_OK); for example, passing E_INVALIDARG returns E_INVALIDARG whether or not a
        /// box was shown.
        /// </summary>
        int ShowMessageOnDemand(
            string messageProgress,
            int? nDesiredReturn = null)
        {
            if (Verbosity != MessageBoxVerbosity.dontShow)
                System.Windows.Forms.MessageBox.Show(messageProgress, "OPC driver.");

            if (null != nDesiredReturn)
                return (int)nDesiredReturn;
            return 0;
        }

        /// <summary>
        /// Like ShowMessageOnDemand but with E_FAIL as the default return, so the catch blocks that
        /// pass only the error text all return E_FAIL.
        /// </summary>
        int ShowErrorMessageOnDemand(
            string messageProgress,
            int? nDesiredReturn = null)
        {
            return ShowMessageOnDemand(
                messageProgress,
                (null != nDesiredReturn) ? (int)nDesiredReturn : VSConstants.E_FAIL);
        }


        /// <summary>
        /// Handles handed out earlier become unknown afterwards, so QRemoveMonitorSymbol and
        /// QGetAddressFromHandle fail for them.
        /// </summary>
        public int QClearMonitorSymbols()
        {
            lock (mutex)
                SymbolMap.Clear();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// On failure handle stays 0 and E_FAIL is returned; SymbolMap.Add signals failure by
        /// returning null.
        /// </summary>
        public int QAddMonitorSymbol(string address, out int handle)
        {
            handle = 0;
            Symbol sym;
            lock (mutex)
                sym = SymbolMap.Add(address);
            if (null == sym)
                return VSConstants.E_FAIL;

            handle = sym.Handle;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// S_OK only if the handle was present and removed; an unknown or already-removed handle
        /// gives E_FAIL.
        /// </summary>
        public int QRemoveMonitorSymbol(int handle)
        {
            lock (mutex)
                return SymbolMap.Remove(handle) ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int QStartMonitor()
        {
            // Every call starts a new monitor thread. Calling this twice runs two polling loops at
            // the same time. QStopMonitor ends them all.
            var stopCount = _stop_count;
            // The count is read here on the calling thread, not inside the worker, so a
            // QStopMonitor call that lands before the worker first runs still ends this loop at
            // its first check.
            Thread worker = new Thread( ()=>ThreadProcMonitor(stopCount));
            // A background thread does not keep the process alive when the foreground threads end.
            worker.IsBackground = true;
            worker.Start();
            return VSConstants.S_OK;
        }

        public int QStopMonitor()
        {
            // Interlocked makes concurrent stop calls each count. Every running loop then sees a
            // value different from the one it captured, and a later QStartMonitor captures the new
            // value, so it can run again.
            Interlocked.Increment(ref _stop_count);
            return VSConstants.S_OK;
        }

        public int QSetEventHandler_DataChange(
            TORNERIA.Base.DelegateDataChange callback)
        {
            // Replaces any earlier callback; setting null makes the monitor skip collecting and
            // reporting on its next pass.
            DataChangeEventHandler = callback;
            return VSConstants.S_OK;
        }


        public TORNERIA.Base.DelegateDataChange DataChangeEventHandler { get; set; }

        public int QGetAddressFromHandle(int handle, out string address)
        {
            address = string.Empty;
            // An unknown handle leaves address empty and returns E_FAIL.
            if(SymbolMap.ContainsKey(handle))
            {
                address = SymbolMap[handle].Address;
                return VSConstants.S_OK;
            }
            return VSConstants.E_FAIL;
        }




        /// <summary>
        /// Read by the message helpers and by the monitor and data-change handlers on each call, so
        /// a change takes effect at once.
        /// </summary>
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
        // Recursion level


        private bool BrowserWalkTo(OPCAutomation.OPCBrowser browser, string branch)
        {
            // Walks down one dotted segment per call. For "A.B.C" it lists the branches at the
            // current level, moves into "A" if listed and recurses with "B.C", then "C", and
            // returns true when the remainder is empty. It returns false as soon as a segment is
            // not listed, leaving the browser at the deepest level reached.
            if (string.IsNullOrEmpty(branch))
                return true;
            string[] split = branch.Split(new char[] { '.' });
            string first = split[0];
            string rest = split.Length > 1 ? string.Join(".", split, 1, split.Length - 1) : "";
            
            // The browser enumerates whatever the last Show call listed, so the branches at the
            // current position are listed before the search.
            browser.ShowBranches();
            foreach (var item in browser) {
                if ((string)item == first) {
                    // MoveDown changes the browser position, so the recursive call searches the
                    // children of the matched branch.
                    browser.MoveDown(first);
                    return BrowserWalkTo(browser,rest);
                }
            }

            return false;
        }


        /// <summary>
        /// Returns a browser positioned at the dotted branch path "from", starting at the root.
        /// Returns null if any segment is missing; an exception from the server goes to the caller.
        /// </summary>
        public OPCAutomation.OPCBrowser CreateBrowserAt(string from)
        {
            // Each call makes its own browser, so browsing positions are never shared between
            // callers.
            OPCAutomation.OPCBrowser browser = KepServer.CreateBrowser();

            // Starting at the root makes "from" an absolute path; an empty or null path leaves the
            // browser at the root.
            browser.MoveToRoot();

            // walk the tree if from != ""
            bool found = BrowserWalkTo(browser, from);

            return found ? browser : null;
        }

        public int QBrowserGetBranches(
            out string error,
            string from,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] branches)
        {
            error = null;
            branches = null;
            try
            {
                OPCBrowser browser = CreateBrowserAt(from);
                // BrowserWalkTo last listed the parent level, so branches are listed again at the
                // final position before collecting them.
                browser.ShowBranches();
                List<string> arr = new List<string>();
                // Each entry is the branch name at this one level, not a full dotted path.
                foreach (var key in browser)
                    arr.Add(key.ToString());

                

                branches = arr.ToArray();
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                // Message plus stack trace, separated by CRLF; the same error format is used by
                // every catch block in the driver.
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public int QBrowserGetSymbols(
            out string error,
            string from, 
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] symbols)
        {
            symbols = null;
            error = null;
            try
            {
                OPCBrowser browser = CreateBrowserAt(from);
                // The optional flat argument is left out, so only leaves directly under this
                // branch are listed.
                browser.ShowLeafs(Type.Missing);
                List<string> arr = new List<string>();
                foreach (var key in browser)
                    arr.Add(key.ToString());
                

                symbols = arr.ToArray();

                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public int QBrowserGetAllSymbols(
            out string error, 
            string from,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] symbols)
        {
            error = null;
            symbols = null;
            try
            {
                OPCBrowser browser = CreateBrowserAt(from);
                browser.ShowBranches();

                List<string> arr = new List<string>();
                // This flat leaf listing replaces the branch listing made just before, so the loop
                // enumerates leaves from the whole subtree.
                browser.ShowLeafs(true);

                foreach (var key in browser)
                {
                    string name = key.ToString();

                    // Keeps names whose first from.Length characters equal "from". For example,
                    // from "Ch1.Dev1" keeps "Ch1.Dev1.Tag1" and drops "Ch2.Dev1.Tag1"; an empty
                    // "from" compares zero characters and keeps everything.
                    if (string.Compare(from,
                        0,
                        name,
                        0,
                        from.Length) == 0)
                    {
                        arr.Add(name);
                    }
                }

                symbols = arr.ToArray();

                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        /// <summary>
        /// Branch names are derived from a flat leaf listing, so a branch that has no leaves
        /// anywhere below it never appears in the result.
        /// </summary>
        public int QBrowserGetAllBranches(
            out string error,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] branches)
        {
            error = null;
            branches = null;
            try
            {
                // A freshly created browser is used without MoveToRoot, unlike CreateBrowserAt.
                OPCBrowser browser = KepServer.CreateBrowser();
                browser.ShowBranches();
                browser.ShowLeafs(true);

                HashSet<string> setBranches = new HashSet<string>();
                foreach (var it in browser)
                {
                    string item = (string)it;
                    string[] split = item.Split(new char[] { '.' });
                    // Everything before the last dot is the leaf's branch: "Ch1.Dev1.Tag1" gives
                    // "Ch1.Dev1". A name without a dot gives an empty string.
                    string branch = string.Join(".",split,0,split.Length-1);
                    // The set removes duplicates, so two leaves "Ch1.Dev1.Tag1" and
                    // "Ch1.Dev1.Tag2" add "Ch1.Dev1" once; the output order follows the set, not
                    // the server.
                    setBranches.Add(branch);
                }
                branches = setBranches.ToArray();
                

                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public OPCServer OPCServer
        {
            get
            {
                // Returns the same server object that every connection, group and browse call in
                // the driver works on.
                return this.KepServer;
            }
        }

        public bool Connected
        {
            // QConnect and QDisconnect write _connected directly rather than through this setter.
            get { return _connected; }
            protected set { _connected = value; }
        }

        List<string> GetServerList(string ip)
        {
            // With an IP string Dns.GetHostEntry does a reverse lookup; the host name it returns
            // is what the server object is queried with. A failed lookup throws to the caller's
            // catch.
            IPHostEntry hostEntry = Dns.GetHostEntry(ip);
            string strRemoteHost = hostEntry.HostName;
            List<string> servers = new List<string>();

            // GetOPCServers returns an untyped array of server ProgIDs registered on that host;
            // each entry is cast to string.
            IEnumerable<string> serverList = ((Array)((IOPCAutoServer)this.KepServer).GetOPCServers(strRemoteHost)).Cast<string>();
            foreach (string s in serverList)
            {
                servers.Add(s);
            }

            return servers;
        }

        /// <summary>
        /// Resolves the local machine name, takes its first address and hands that to
        /// GetServerList, which turns it back into a host name.
        /// </summary>
        List<string> GetLocalServerList()
        {
            // Lookup the server host information for the local host.
            IPHostEntry hostEntry = Dns.GetHostEntry(Environment.MachineName);
            // Returns null when the host has no addresses.
            if (hostEntry.AddressList.Length == 0) return null;
            string strRemoteHost = hostEntry.AddressList[0].ToString();

            return GetServerList(strRemoteHost);
        }

        public int QGetLocalServerList(
            out string error,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] serverlist)
        {
            error = null;
            serverlist = null;
            try
            {

                // A null list from GetLocalServerList throws at ToArray, and the catch turns that
                // into an error result.
                serverlist = GetLocalServerList().ToArray();
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }


        public int QGetRemoteServerList(
            out string error,
            string remoteServer,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] serverlist)
        {
            error = null;
            serverlist = null;

            try
            {
                // remoteServer is resolved through DNS before the server query.
                serverlist = GetServerList(remoteServer).ToArray();
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        /// <summary>
        /// serverType is passed to Connect as the server ProgID and ip as the node; LsConnectLocal
        /// passes an empty node for the local machine.
        /// </summary>
        public int QConnect(out string error, string serverType, string ip)
        {
            error = null;
            try
            {
                //Connects to kepware OPC DA server (OPCServer is the server object the client will connect to).  message.
                KepServer.Connect(serverType, ip);
                // Set only after Connect returns, so a failed connect leaves the flag as it was.
                _connected = true;

                //Sets the groups to be the default for the server.
                KepServer.OPCGroups.DefaultGroupIsActive = true;
                // These group defaults take effect for groups added afterwards, which is why they
                // are set here before any QCreateGroup call. A zero deadband reports every value
                // change.
                KepServer.OPCGroups.DefaultGroupDeadband = 0;

                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }


        public int QDisconnect(out string error)
        {
            error = null;
            try
            {
                if (this.KepServer != null)
                {
                    // If Disconnect throws, the catch returns before the cache is cleared and
                    // before _connected is reset.
                    this.KepServer.Disconnect();
                }
                // The cached item handles belong to the old connection's groups.
                Item2HandleDictionary.Clear();
                // Cleared only after Disconnect and the cache clear have both succeeded.
                _connected = false;
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public int QGetOPCServer(out string error, out OPCServer server)
        {
            error = null;
            server = null;
            try
            {
                // Hands out the same server instance as the OPCServer property.
                server = this.KepServer;
                return VSConstants.S_OK;

            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public int QGetErrorString(int _errorCode, out string errorString)
        {
            // Always returns E_NOTIMPL with an empty string, whatever the code.
            errorString = string.Empty;

            return VSConstants.E_NOTIMPL;
        }

        #region Group event callbacks

        void KepGroup_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
            
        }

        /// <summary>Executes when an asynchronous read of OPC items is completed.</summary>
        /// <param name="TransactionID">The transaction ID of the transaction.</param>
        /// <param name="NumItems">Number of OPC items in the transaction</param>
        /// <param name="ClientHandles">The array of client handles for the items</param>
        /// <param name="ItemValues">An array of values of items read</param>
        /// <param name="Qualities">An array of qualities of the OPC items.</param>
        /// <param name="TimeStamps">An array of time stamps for when the item is read.</param>
        /// <param name="Errors">An array of error report by read function.</param>
        void KepGroup_AsyncReadComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors)
        {
            
        }

        /// <summary>Executes when data of an OPC item changes.</summary>
        /// <param name="TransactionID">The transaction ID of the transaction.</param>
        /// <param name="NumItems">Number of OPC items in the transaction</param>
        /// <param name="ClientHandles">The array of client handles for the items</param>
        /// <param name="ItemValues">An array of values of items read</param>
        /// <param name="Qualities">An array of qualities of the OPC items.</param>
        /// <param name="TimeStamps">An array of time stamps for when the item is read.</param>
        void KepGroup_DataChange(int TransactionID,
            int NumItems,
            ref Array ClientHandles,
            ref Array ItemValues,
            ref Array Qualities,
            ref Array TimeStamps)
        {
            // Runs on every data-change event, so with showFull each event blocks here until the
            // box is closed.
            if (Verbosity == MessageBoxVerbosity.showFull)
                System.Windows.Forms.MessageBox.Show("Data Changed!!", "KEPServer");

            // OfType and Cast flatten the COM arrays into zero-based arrays. The loop can then use
            // 0..NumItems-1 whatever lower bound the server used. Cast keeps empty values, so
            // each value stays beside its handle.
            int[] clientHandles = ClientHandles.OfType<Object>().Select(o => (int)o).ToArray();
            object[] itemValues = ItemValues.Cast<Object>().ToArray();

            for(int i=0; i<NumItems; i++)
            {
                int clientHandle = clientHandles[i];
                // Handles not in the map are skipped. A known handle gets only its latest value,
                // without quality or timestamp.
                if(ClientHandle2ItemDictionary.ContainsKey(clientHandle))
                {
                    ClientHandle2ItemDictionary[clientHandle].Value = itemValues[i];
                }
            }

            // for native 
            if (null != GroupEventRaw_DataChangeEventHandler)
                GroupEventRaw_DataChangeEventHandler(TransactionID,
                    NumItems,
                    ref ClientHandles,
                    ref ItemValues,
                    ref Qualities,
                    ref TimeStamps);

            // custom
            if (null != GroupEventCustom_DataChangeEventHandler)
            {
                // The custom delegate takes object ref parameters, so each array is first assigned
                // to an object local of that type.
                object oClientHandles = ClientHandles;
                object oItemValues = ItemValues;
                object oQualities = Qualities;
                object oTimeStamps = TimeStamps;
                GroupEventCustom_DataChangeEventHandler(
                    TransactionID,
                    NumItems,
                    ref oClientHandles,
                    ref oItemValues,
                    ref oQualities,
                    ref oTimeStamps);
            }

        }

       
        /// <summary>
        /// Each of these setters replaces its one stored callback and always returns S_OK; passing
        /// null turns that notification off.
        /// </summary>
        public int QSetEventHandlerGroupRaw_DataChange(
            DIOPCGroupEvent_DataChangeEventHandler callback)
        {
            GroupEventRaw_DataChangeEventHandler = callback;
            return VSConstants.S_OK;
        }

        public int QSetEventHandlerGroupRaw_AsyncWriteComplete(
            DIOPCGroupEvent_AsyncWriteCompleteEventHandler callback)
        {
            GroupEventRaw_AsyncWriteCompleteEventHandler = callback;
            return VSConstants.S_OK;
        }

        public int QSetEventHandlerGroupRaw_AsyncReadComplete(
            DIOPCGroupEvent_AsyncReadCompleteEventHandler callback)
        {
            GroupEventRaw_AsyncReadCompleteEventHandler = callback;
            return VSConstants.S_OK;
        }
        
        public int QSetEventHandlerGroupRaw_AsyncCancelComplete(
            DIOPCGroupEvent_AsyncCancelCompleteEventHandler callback)
        {
            GroupEventRaw_AsyncCancelComplete = callback;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The custom callback is invoked after the raw one for each data-change event.
        /// </summary>
        public int QSetEventHandler_OpcDataChange(
            DelegateOpcDataChange callback)
        {
            GroupEventCustom_DataChangeEventHandler = callback;
            return VSConstants.S_OK;
        }


        #endregion


        public OPCGroups OPCGroups
        {
            get
            {
                // Read from the server on each access, so it reflects groups added or removed on
                // the server.
                return this.KepServer.OPCGroups;
            }
        }

        string GenerateKey(OPCGroup group, string item)
        {
            // Cache key "group:item". For example, group "LsOpcGroup" and item "Dev.Tag[3]" give
            // "LsOpcGroup:Dev.Tag[3]", so the same item in two groups gets two entries.
            return string.Format("{0}:{1}", group.Name, item);
        }

        /// <summary>
        /// Linear search of the server's groups by exact name; returns true at the first match.
        /// </summary>
        internal bool HasNamedGroup_p(string groupName)
        {
            foreach (Object o in this.OPCGroups)
            {
                OPCGroup group = o as OPCGroup;
                if (group.Name == groupName)
                {
                    return true;
                }
            }

            return false;
        }

        internal int GetAllGroups(out string[] groups)
        {
            // GroupDictionary is rebuilt from the server's collection, so entries the server no
            // longer lists are dropped; for duplicate names the first group listed is kept.
            GroupDictionary.Clear();
            foreach (Object o in this.OPCGroups)
            {
                OPCGroup group = o as OPCGroup;
                if (!GroupDictionary.ContainsKey(group.Name))
                {
                    GroupDictionary.Add(group.Name, group);
                }
            }

            // The returned order is the dictionary's enumeration order, not the server's.
            groups = GroupDictionary.Select(x => x.Key).ToArray();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Adds the named group to the server, forwards its data changes to KepGroup_DataChange
        /// and keeps it in GroupDictionary.
        /// </summary>
        public int QCreateGroup(
            out string error,
            string groupName,
            out OPCGroup group)
        {
            error = null;
            group = null;
            try
            {
                group = this.OPCGroups.Add(groupName);
                // This subscription is what routes the group's data changes into
                // KepGroup_DataChange and on to the registered callbacks.
                group.DataChange += KepGroup_DataChange;
                // The indexer overwrites an existing entry of the same name instead of throwing.
                GroupDictionary[groupName] = group;
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        public int QGetAllGroups(
            out string error,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] groups)
        {
            error = null;
            // Refreshes GroupDictionary as a side effect, which changes which group names
            // QAddItemToGroup2 accepts.
            return GetAllGroups(out groups);
        }

        #region NativeOPCMethods

        /// <summary>
        /// Static, so client handles come from one sequence shared by every driver instance in the
        /// process; the first handle handed out is 1.
        /// </summary>
        static int _hClientItemCounter = 0;

        /// <summary>
        /// Returns cached handles when the group and item pair is known, otherwise adds the item to
        /// the server group. For example, with the counter at 4, the first request for "Tag1" gets
        /// client handle 5 and the server's handle, and later requests return that pair without
        /// contacting the server.
        /// </summary>
        Handles GetItemHandles(OPCGroup group, string itemName)
        {
            string key = GenerateKey(group, itemName);

            // if exist, return existed one
            if( Item2HandleDictionary.ContainsKey(key) )
            {
                return Item2HandleDictionary[key];
            }

            // Creates a OPC Item on a specified group
            int hClient = ++_hClientItemCounter;
            OPCItem item = group.OPCItems.AddItem(itemName, hClient);
            int hServer = item.ServerHandle;

            Handles handles = new Handles(hServer, hClient);

            Item2HandleDictionary.Add(key, handles);
            // Recording the client handle here is what lets later data-change events update this
            // item's cached value.
            ClientHandle2ItemDictionary.Add(
                hClient,
                new Item(itemName, hServer, hClient, null));
            
            return handles;
        }

        public int QAddItemToGroup(
            out string error, 
            OPCGroup group, 
            string itemName,
            out int hItemServer)
        {
            error = null;
            hItemServer = 0;
            try
            {
                // Adds the item to the server only the first time this group and name are seen.
                Handles handles = GetItemHandles(group, itemName);

                hItemServer = handles.ServerHandle;
                
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }


        public int QAddItemToGroup2(
            out string error,
            string groupName, 
            string itemName,
            out int hItemServer)
        {
            error =  null;
            hItemServer = 0;
            if (  string.IsNullOrEmpty(groupName) ||
                    string.IsNullOrEmpty(itemName))
            {
                error = "Empty group name.";
                // Empty group or item name returns E_INVALIDARG, with a message box unless
                // verbosity is dontShow.
                return ShowErrorMessageOnDemand(
                    error,
                    VSConstants.E_INVALIDARG);
            }
            // Only names present in GroupDictionary are accepted; an unknown name returns
            // E_INVALIDARG with error left null and no message.
            if (!GroupDictionary.ContainsKey(groupName))
                return VSConstants.E_INVALIDARG;


            OPCGroup group = GroupDictionary[groupName];

            return QAddItemToGroup(out error, group, itemName, out hItemServer);
        }



        public int QGetOPCItem(
            out string error,
            OPCGroup group,
            int hItemServer,
            out OPCItem item)
        {
            error = null;
            item = null;
            try
            {
                // The item is looked up by its server handle, so the handle must come from this
                // group.
                item = group.OPCItems.GetOPCItem(hItemServer);
                return VSConstants.S_OK;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return ShowErrorMessageOnDemand(error);
            }
        }

        /// <summary>
        /// Makes sure the item is in the handle cache, adding it to the server if needed, then
        /// fetches the OPCItem through its cached server handle.
        /// </summary>
        public int QGetOPCItem2(
            out string error, 
            OPCGroup group, 
            string itemName,
            out OPCItem item)
        {
            error = null;
            item = null;

            int hItemServer = 0;

            string key = GenerateKey(group, itemName);
            if (!Item2HandleDictionary.ContainsKey(key))
            {
                int hr = QAddItemToGroup(
                    out error,
                    group,
                    itemName,
                    out hItemServer);
                // On failure the error text from QAddItemToGroup is kept, but the code returned is
                // E_FAIL.
                if (ErrorHandler.Failed(hr))
                    return VSConstants.E_FAIL;
            }

            hItemServer = Item2HandleDictionary[key].ServerHandle;

            return QGetOPCItem(out error, group, hItemServer, out item);
        }

        #endregion

        #region LS

        public string DefaultAccessPath
        {
            get
            {
                // Goes through LsOpcGroup, so it can only be used between LsConnectLocal and
                // LsDisconnect; it sets the access path for items added afterwards.
                return this.LsOpcGroup.OPCItems.DefaultAccessPath;
            }

            set
            {
                this.LsOpcGroup.OPCItems.DefaultAccessPath = value;
            }
        }


        
        /// <summary>
        /// Ls counterpart of ShowMessageOnDemand: same message rule, but it returns an LsErrorCode
        /// and defaults to enumOk.
        /// </summary>
        LsErrorCode LsShowMessageOnDemand(
            string messageProgress,
            LsErrorCode? nDesiredReturn = null)
        {
            if (_verbosity != MessageBoxVerbosity.dontShow)
                MessageBox.Show(messageProgress, "OPC driver.");

            if (null != nDesiredReturn)
                return (LsErrorCode)nDesiredReturn;
            return LsErrorCode.enumOk;
        }

        LsErrorCode LsShowErrorMessageOnDemand(
            string messageProgress,
            LsErrorCode? nDesiredReturn = null)
        {
            // Defaults to internalError, which is what the Ls catch blocks return.
            return LsShowMessageOnDemand(
                messageProgress,
                (null != nDesiredReturn) ? (LsErrorCode)nDesiredReturn : LsErrorCode.internalError);
        }

  
        public LsErrorCode LsGetLocalServerList(
            out string error,     
            out string[] serverlist)
        {
            int hr = QGetLocalServerList(out error, out serverlist);
            // Any successful HRESULT becomes enumOk and any failure becomes internalError; the
            // detail stays in error.
            return (ErrorHandler.Succeeded(hr) ?
                LsErrorCode.enumOk :
                LsErrorCode.internalError);
        }

        public LsErrorCode LsConnectLocal(
            out string error,
            string opcServer)
        {
            // An empty node connects on the local machine.
            int hr = QConnect(out error, opcServer, string.Empty);
            if (ErrorHandler.Succeeded(hr))
                hr = QCreateGroup(
                    out error,
                    "LsOpcGroup",
                    out LsOpcGroup);

            return (ErrorHandler.Succeeded(hr) ? LsErrorCode.enumOk : LsErrorCode.internalError);
        }

        /// <summary>
        /// The group reference is dropped before disconnecting, between two monitor passes. Ls
        /// calls made afterwards have no group until the next connect.
        /// </summary>
        public LsErrorCode LsDisconnect(out string error)
        {
            lock (mutex)
                this.LsOpcGroup = null;
            int hr = QDisconnect(out error);
            return ErrorHandler.Succeeded(hr) ? LsErrorCode.enumOk : LsErrorCode.internalError;
        }

        /// <summary>
        /// The group used by every Ls method and by DefaultAccessPath; null before LsConnectLocal
        /// and after LsDisconnect.
        /// </summary>
        public OPCGroup LsOpcGroup;


        public LsErrorCode LsGetAllTopics(
            out string error,
            out string[] topiclist)
        {
            topiclist = null;
            error = null;
            try
            {
                // The root-level branches of the server's address space are what this driver
                // treats as topics.
                OPCBrowser browser = this.OPCServer.CreateBrowser();
                browser.MoveToRoot();
                browser.ShowBranches();

                List<string> arr = new List<string>();
                // Items in the browser collection are indexed from 1, so Count 3 reads Item(1),
                // Item(2) and Item(3).
                for (int i = 1; i <= browser.Count; i++)
                {
                    string topic = browser.Item(i);
                    arr.Add( topic );
                }
                topiclist = arr.ToArray();

                return LsErrorCode.enumOk;
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                return LsShowErrorMessageOnDemand(error);
            }
        }

        public LsErrorCode LsDialogGetLocalOpcServer(
            out string error,
            out string opcServer)
        {

            error = null;
            opcServer = null;

            
            string[] serverlist;
            // Any failure while listing servers is returned before a dialog is shown.
            LsErrorCode nErr = LsGetLocalServerList(out error, out serverlist);
            if (LsErrorCode.enumOk != nErr)
                return nErr;

            global::Base.Utility.FormRadioSelector frm =
                new global::Base.Utility.FormRadioSelector(serverlist, "Select Server.");
           
            // Preselects one fixed server name when it is among the choices; the user can still
            // pick another.
            if( serverlist.Contains("RSLinx OPC Server") )
                frm.SelectRadioButton("RSLinx OPC Server");

            object o = frm.DoModalGetResult();
            // A null result means nothing was chosen; that returns internalError and leaves
            // opcServer null.
            if (null == o)
            {
                error = "Invalid server selection.";
                return LsShowErrorMessageOnDemand(error);
            }

            opcServer = o.ToString();

            return LsErrorCode.enumOk;

        }

        //DialogOnDemand Ask user's input via DialogOnDemand.
        public LsErrorCode LsDialogGetTopicOnDemand(
            out string error,
            out string topic)
        {
            error = null;
            topic = null;

            string[] topicList;
            LsErrorCode nErr = LsGetAllTopics(out error, out topicList);
            if (LsErrorCode.enumOk != nErr)
                return nErr;
  
			// A single topic is taken without asking and becomes the access path; an empty list
			// still goes to the dialog.
			if (topicList.Length == 1)
			{
				topic = topicList[0];
                this.DefaultAccessPath = topic;
				
				return LsErrorCode.enumOk;
			} 
            else
            {
                global::Base.Utility.FormRadioSelector frm =
                    new global::Base.Utility.FormRadioSelector(topicList, "Select Topic.");
           
                // A fixed topic name is preselected when present.
                if( topicList.Contains("opc_te") )
                    frm.SelectRadioButton("opc_te");

                object o = frm.DoModalGetResult();
                if (null == o)
                {
                    // always resetting to default topic...
                    this.DefaultAccessPath = string.Empty;

                    error = "Invalid topic selection.";
                    return LsShowErrorMessageOnDemand(error);
                }

                topic = o.ToString();
                // The chosen topic becomes the default access path for items added to LsOpcGroup
                // afterwards.
                this.DefaultAccessPath = topic;

                return LsErrorCode.enumOk;
            }

        }

        //LsReadDevice Read (dev.XXX) data from device.
        public void LsReadDevice(
            out string error,     
            string itemNameStart,
            int nOffset,
            int byteLength,
            LsDataType eType,
            string dataType,
            IntPtr hBuffer,
            ref LsErrorCode nErrCode)
        {

            error = null;
            // nErrCode is reset first, so on return it reflects only this call.
            nErrCode = LsErrorCode.enumOk;
            
            try
            {
                // One tag per element: if GetTypeLength(eType) is 2, byteLength 8 yields four
                // tags. GenerateTags is an iterator, so its address checks run when the loop
                // starts, inside this try.
                foreach (string item in GenerateTags(itemNameStart, byteLength, eType, dataType, nOffset))
                {
                    OPCItem opcItem;
                    // A failure returns at once, leaving elements already copied into the buffer
                    // in place.
                    int hr = QGetOPCItem2(out error, LsOpcGroup, item, out opcItem);
                    if (ErrorHandler.Failed(hr))
                    {
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }

                    //		Parameters:
                    //		Source - Source entity to use for reading data: OPCCache or OPCDevice
                    // 		ItemValue - Item Value 
                    //		Quality - Item Quality
                    //		TimeStamp - Timestamp of the item

                    object value, quality, timestamp ;
                    // Reading from the device source asks the server for a fresh value rather than
                    // its cache.
                    opcItem.Read(
                        (int)OPCDataSource.OPCDevice,
                        out value,
                        out quality,
                        out timestamp);

                    hr = CheckItemType(value, byteLength, eType, dataType);
                    if (ErrorHandler.Failed(hr))
                    {
                        error = "Data type mismatch.";
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }

                    // Only the two twos-complement types are converted; other values are copied as
                    // read.
                    ChangeTypeOnDemand(ref value, eType);

                    // hBuffer is replaced by the pointer the helper returns before the next
                    // element is written.
                    hBuffer = ByteArrayUtil.FillBytePtrBufferWithObject(hBuffer, value);
                }
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                // Address errors from GenerateTags end up here too, because they are raised lazily
                // while tags are generated, possibly after earlier elements were already read.
                nErrCode = LsShowErrorMessageOnDemand(error);
            }
        }

        //LsWriteDevice Write (dev.XXX) data to device.
        
        public void LsWriteDevice(
            out string error,
            string itemNameStart,
            int nOffset,
            int byteLength, 
            LsDataType eType,
            string dataType,
            IntPtr hBuffer, 
            ref LsErrorCode nErrCode)
        {
            error = null;
            nErrCode = LsErrorCode.enumOk;

            try
            {
                // Uses the same byte-length expansion as LsReadDevice, so writes and reads of the
                // same address cover the same tags.
                foreach (string item in GenerateTags(itemNameStart, byteLength,eType, dataType, nOffset))
                {
                    OPCItem opcItem;
                    int hr = QGetOPCItem2(out error, LsOpcGroup, item, out opcItem);
                    if (ErrorHandler.Failed(hr))
                    {
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }

                    // Builds one value of eType from the bytes at the current buffer position.
                    object value = DriverBase.CreateObject(eType, hBuffer);
                    
                    opcItem.Write(value);

                    int len = DriverBase.GetTypeLength(eType);
                    // Advances by one element's size; for a 4-byte type the third tag takes its
                    // value from bytes 8 to 11.
                    hBuffer = IntPtrUtil.IncrementIntPtr(hBuffer, len);
                }
            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                nErrCode = LsShowErrorMessageOnDemand(error);
            }
        }
 

        public object LsReadDeviceHelper(string itemName)
        {
            OPCItem item;
            string error;
            // The lookup runs before the try, but QGetOPCItem2 reports failures through its
            // HRESULT rather than by throwing.
            int hr = QGetOPCItem2(out error, LsOpcGroup, itemName, out item);	
            try
			{					
                if (ErrorHandler.Failed(hr))
                    throw new COMException(error, hr);
                object value, quality, timestamp;
				item.Read(
                    (int)OPCDataSource.OPCDevice,
                    out value, 
                    out quality, 
                    out timestamp);
                return value;
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message);
				// The message box is only a notice; the exception still reaches the caller.
				throw;
            }
        }

        public void LsWriteDeviceHelper(string itemName, object value)
        {
            OPCItem item;
            string error;
            // The item is added to LsOpcGroup on first use, like every Ls access.
            int hr = QGetOPCItem2(out error, LsOpcGroup, itemName, out item);
            try
            {					
                if (ErrorHandler.Failed(hr))
                    throw new COMException(error, hr);
                item.Write(value); 
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message);
				throw;
            }
        }


        public void LsReadStringDevice(
            out string error,     
            string itemNameStart,
            int nOffset,
            int nMaxBytesInAString,
            int nStrings,
            string dataType,
            IntPtr hBuffer,
            ref LsErrorCode nErrCode)
        {

            error = null;
            nErrCode = LsErrorCode.enumOk;

            try
            {
                // The element-count overload is used directly, so nStrings is the number of tags
                // generated.
                foreach (string item in GenerateTags(itemNameStart, nStrings, dataType, nOffset))
                {
                    OPCItem opcItem;
                    int hr = QGetOPCItem2(out error, LsOpcGroup, item, out opcItem);
                    if (ErrorHandler.Failed(hr))
                    {
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }

                    //		Parameters:
                    //		Source - Source entity to use for reading data: OPCCache or OPCDevice
                    // 		ItemValue - Item Value 
                    //		Quality - Item Quality
                    //		TimeStamp - Timestamp of the item

                    object value, quality, timestamp ;
                    opcItem.Read(
                        (int)OPCDataSource.OPCDevice,
                        out value,
                        out quality,
                        out timestamp);

                    // Anything other than a string stops the read with internalError, leaving
                    // earlier strings already copied.
                    if (value.GetType() != typeof(string))
                    {
                        error = "Type mismatch.  Expected string";
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }
                    byte[] bytes = value.ToBytes();
                    // Strings longer than a slot are cut to nMaxBytesInAString bytes; with 20-byte
                    // slots, a 25-byte string copies its first 20 bytes.
                    if (bytes.Length >= nMaxBytesInAString)
                        bytes = bytes.Take(nMaxBytesInAString).ToArray();

                    ByteArrayUtil.FillBytePtrBuffer(hBuffer, bytes);
                    // Each string has a fixed slot, so the second string always starts 20 bytes in
                    // when slots are 20 bytes, however short the first one was.
                    hBuffer = hBuffer.IncrementIntPtr(nMaxBytesInAString);
                }

            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                Trace.WriteLine("LsReadStringDevice Fail\r\n" );
                nErrCode = LsShowErrorMessageOnDemand(error);
            }
        }

        public void LsWriteStringDevice(
            out string error,
            string itemNameStart,
            int nOffset,
            int nMaxBytesInAString,
            int nStrings,
            string dataType,
            IntPtr hBuffer, 
            ref LsErrorCode nErrCode)
        {
            error = null;
            nErrCode = LsErrorCode.enumOk;

            try
            {
                // GenerateTagsForString also checks that the declared base type is STRING before
                // any tag is yielded.
                foreach (string item in GenerateTagsForString(itemNameStart, nStrings, dataType, nOffset))
                {
                    OPCItem opcItem;
                    int hr = QGetOPCItem2(out error, LsOpcGroup, item, out opcItem);
                    if (ErrorHandler.Failed(hr))
                    {
                        nErrCode = LsErrorCode.internalError;
                        return;
                    }

                    // Reads one full slot of bytes from the buffer and converts it to a string.
                    object value = ByteArrayUtil.ToString(ByteArrayUtil.ToBytes(hBuffer, nMaxBytesInAString))  ;

                    opcItem.Write(value);

                    // Moves to the next fixed-size slot, mirroring LsReadStringDevice.
                    hBuffer = hBuffer.IncrementIntPtr(nMaxBytesInAString);
                }

            }
            catch (System.Exception exc)
            {
                error = string.Format("{0}\r\n{1}", exc.Message, exc.StackTrace);
                nErrCode = LsShowErrorMessageOnDemand(error);
            }
        }

        #region Tag generation





        /// <summary>
        /// Splits an address segment into its identifier and the rest, for example "Arr[2][5]" into
        /// "Arr" and "[2][5]".
        /// </summary>
        const string TAGS_REGEX = @"(^[a-zA-Z_][a-zA-Z0-9_]*)(.*)$";
        /// <summary>
        /// Type names need at least two characters; "INT[10]" splits into "INT" and "[10]".
        /// </summary>
        const string TYPE_REGEX = @"(^[a-zA-Z_][a-zA-Z0-9_]+)(.*)$";
        /// <summary>
        /// Matches addresses that end in a bracketed integer.
        /// </summary>
        const string ARRAY_REGEX = @".*\[[0-9]+\]$";


        /// <summary>
        /// "Tag[3]" and "Dev.Tag[1][2]" count as arrays; "Tag", "Tag[3].x" and null or empty do
        /// not.
        /// </summary>
        public bool ArrayAddress_p(string item)
        {
            if (string.IsNullOrEmpty(item))
                return false;

            Match rgxMatch = Regex.Match(item, ARRAY_REGEX);

            return rgxMatch.Success;
        }

        /// <summary>
        /// Parses the indices of the last dotted segment. "Prog.Arr[2][5]" gives varName "Prog.Arr"
        /// and indices [2, 5].
        /// </summary>
        public List<int> ParseItemDimensions(string item, out string varName)
        {
            varName = null;

            int idx = item.LastIndexOf('.');
            // A leading dot returns null with varName still null.
            if (idx == 0)
                return null;

            varName = string.Empty;
            if (idx > 0)
            {
                varName = item.Substring(0, idx + 1);
                item = item.Substring(idx + 1);
            }

            Match rgxMatch = Regex.Match(item, TAGS_REGEX);
            string g1 = rgxMatch.Groups[1].Value;
            string g2 = rgxMatch.Groups[2].Value;

            varName = varName + g1;
            if (string.IsNullOrEmpty(g2))
            {
                // No trailing index part returns null, with varName holding the full name.
                return null;
            }

            // Only brackets are separators here, so an item written as "Arr[2,5]" passes "2,5" to
            // ToInt32, which throws FormatException.
            string[] indices = g2.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> ret = new List<int>();
            foreach (string s in indices)
            {
                ret.Add(System.Convert.ToInt32(s));
            }

            return ret;
        }

        /// <summary>
        /// Parses a declared type into its name and bounds. Commas are separators here, so
        /// "DINT[4,8]" and "DINT[4][8]" both give type "DINT" and bounds [4, 8].
        /// </summary>
        public List<int> ParseTypeDimensions(string typedef, out string type)
        {
            type = null;
            if (string.IsNullOrEmpty(typedef))
            {
                throw new AddressException("type definition string is empty.");
            }

            Match rgxMatch = Regex.Match(typedef, TYPE_REGEX);
            string g1 = rgxMatch.Groups[1].Value;
            string g2 = rgxMatch.Groups[2].Value;

            type = g1;
            // A type with no dimensions returns null bounds.
            if (string.IsNullOrEmpty(g2))
            {
                return null;
            }

            string[] indices = g2.Split(new char[] { '[', ',', ']' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> ret = new List<int>();
            foreach (string s in indices)
            {
                ret.Add(System.Convert.ToInt32(s));
            }

            return ret;

        }

        /// <summary>
        /// Advances the indices like an odometer, starting at the last dimension unless nTargetDim
        /// is given. With bounds [2, 3], [0, 2] becomes [1, 0] and returns true. [1, 2] wraps to
        /// [0, 0] and returns false.
        /// </summary>
        bool IncrementMultiDimension(
            List<int> vecIndices,
            List<int> vecDimensions,
            int? nTargetDim = null)
        {
            int nDimensions = vecIndices.Count;
            int nRollDim = (null != nTargetDim) ? (int)nTargetDim : nDimensions - 1;

            // not countted up yet !
            if (++vecIndices[nRollDim] == vecDimensions[nRollDim])
            {
                // counted but should be resetted
                vecIndices[nRollDim] = 0;

                // Carrying past the first dimension means every index has wrapped.
                if ((nRollDim - 1) < 0)
                {
                    return false;
                }
                return IncrementMultiDimension(vecIndices, vecDimensions, nRollDim - 1);
            }
            return true;
        }

        public IEnumerable<string> GenerateTags(
            string startItem,
            int nItems,
            string dimensionedType,
            int nOffset = 0)
        {

            // A plain address yields only itself when one item is asked for; asking for more
            // throws, because there is no index to advance.
            if (ArrayAddress_p(startItem) == false)
            {
                if (nItems == 1)
                {
                    yield return startItem;
                    yield break;
                }
                else
                {
                    throw new AddressException("Invalid array indexing for non-array specification error.");
                }
            }

            string varName;
            List<int> vecStartIndices = ParseItemDimensions(startItem, out varName);
            string typeStr;
            List<int> vecBounds = ParseTypeDimensions(dimensionedType, out typeStr);
            // The address must give one index per declared dimension.
            if (vecStartIndices.Count != vecBounds.Count)
            {
                throw new AddressException("Array of Address specification error.");
            }

            int nDimensions = vecStartIndices.Count;
            for (int i = 0; i < nDimensions; i++)
            {
                // Every start index must lie inside its bound; start "Arr[2]" with type "INT[2]"
                // throws.
                if (vecStartIndices[i] >= vecBounds[i])
                {
                    throw new AddressException("Array bound of Address specification error.");
                }
            }

            // The counter works on a copy, so the parsed start indices stay unchanged.
            List<int> vecTarget = new List<int>(vecStartIndices);

            StringBuilder sb;
            for (int i = 0; i < nItems; i++)
            {
                // reconstruct
                sb = new StringBuilder(varName);
                for (int j = 0; j < nDimensions; j++)
                {
                    sb.Append("[");
                    if (j == (nDimensions - 1))
                        sb.Append(vecTarget[j] + nOffset);
                    else
                        sb.Append(vecTarget[j]);   // only n-1 index can be combined in OPC composite tag ...
                    sb.Append("]");
                }

                Trace.WriteLine(string.Format("LsReadDevice({0})", sb.ToString()));

                // Start "Arr[0][1]", type "INT[2,3]", three items, offset 0 yields "Arr[0][1]",
                // "Arr[0][2]" and "Arr[1][0]"; with offset 10 the first is "Arr[0][11]".
                yield return sb.ToString();

                Trace.WriteLine(sb.ToString());

                // Wrapping around is accepted only after the last requested item; an earlier wrap
                // throws once the caller asks for the next tag, after the previous tags were
                // already used.
                if (false == IncrementMultiDimension(vecTarget, vecBounds))
                {
                    if (i == (nItems - 1))
                    {
                        break;
                    }
                    throw new AddressException("Array bound of Address specification error.");
                }
            }
        }


        public IEnumerable<string> GenerateTags(
            string startItem,
            int nBytes,
            LsDataType eType,
            string dimensionedType,
            int nOffset = 0)
        {
            // Being an iterator, none of these checks runs until the caller starts enumerating.
            if (nBytes <= 0
                || string.IsNullOrEmpty(startItem)
                || string.IsNullOrEmpty(dimensionedType))
            {
                throw new AddressException("Address specification error.");
            }
            // The byte count must be a whole number of elements; 6 bytes of a 4-byte type throws.
            if (0 != (nBytes % DriverBase.GetTypeLength(eType)))
            {
                throw new AddressException("Address specification error : Byte length not aligned.");
            }

            string typeStr;
            this.ParseTypeDimensions(dimensionedType, out typeStr);
            // The declared base type must be exactly the name GetTypeString gives for eType.
            if (DriverBase.GetTypeString(eType) != typeStr)
            {
                throw new AddressException("Address specification error : Type mismatch.");
            }

            // Bytes become an element count, so 12 bytes of a 4-byte type means three tags.
            int nSpan = nBytes / DriverBase.GetTypeLength(eType);
            foreach (string item in GenerateTags(startItem, nSpan, dimensionedType,  nOffset))
            {
                yield return item;
            }
        }




        public IEnumerable<string> GenerateTagsForString(
            string startItem,
            int nStrings,
            string dimensionedType,
            int nOffset = 0)
        {
            if (nStrings <= 0
                || string.IsNullOrEmpty(startItem)
                || string.IsNullOrEmpty(dimensionedType))
            {
                throw new AddressException("Address specification error.");
            }
        
            // String handling
            //
            //    String type has to be firstly differently handled 
            // for string tags... If tag is "STRING" then combined 
            // array structure expanded cannot be located contigeously
            // in real world.
            //
            string typeStr;
            this.ParseTypeDimensions(dimensionedType, out typeStr);
            // Only the base type "STRING" is accepted, compared case-sensitively.
            if ("STRING" != typeStr)
            {
                throw new AddressException("Address specification error : Type mismatch.");
            }

            foreach (string item in GenerateTags(startItem, nStrings, dimensionedType, nOffset))
            {
                yield return item;
            }
        }


        private int CheckItemType(
            object obj,
            int nBytes,
            LsDataType eType,
            string dataType)
        {
            return VSConstants.S_OK;
        }



        private void ChangeTypeOnDemand(ref object obj, LsDataType eType)
        {
            if (LsDataType.twosComplement0 == eType ||
                LsDataType.twosComplement1 == eType)
            {
                // Convert.ToSByte throws OverflowException for values outside -128 to 127, such as
                // 200, and the read's catch turns that into an error.
                obj = Convert.ToSByte(obj);
            }
        }



        #endregion

        #region TEST Callback Interface


        /// <summary>
        /// Invokes whichever stored cancel and data-change callbacks are set, using fixed sample
        /// data rather than anything from a server, so a client can check how its callbacks receive
        /// these calls.
        /// </summary>
        public int TestGroupEventCallbackDelegate(
            DIOPCGroupEvent_AsyncCancelCompleteEventHandler callback)
        {
 
            if (null != GroupEventRaw_AsyncCancelComplete)
                GroupEventRaw_AsyncCancelComplete(
                    369);

            // Fixed sample arrays, passed as object to the custom callback and as Array to the raw
            // one.
            Array clientHandles = new string[] { "hello", "world" };
            Array itemValues = new object[] { 13, 14, 15 };
            Array qualities = new object[] { 1, 2, 3333 };
            Array timestamps = new object[] { 11111, 2, 3 };

            if (null != GroupEventCustom_DataChangeEventHandler)
            {
                object oClientHandles = clientHandles;
                object oItemValues = itemValues;
                object oQualities = qualities;
                object oTimeStamps = timestamps;
                GroupEventCustom_DataChangeEventHandler(
                    369,
                    200,
                    ref oClientHandles,
                    ref oItemValues,
                    ref oQualities,
                    ref oTimeStamps);
            }

            if (null != GroupEventRaw_DataChangeEventHandler)
                GroupEventRaw_DataChangeEventHandler(
                    369,
                    200,
                    ref clientHandles,
                    ref itemValues,
                    ref qualities,
                    ref timestamps);

            return VSConstants.S_OK;
        }
        

        //
        // callback Tester
        //

        

        public int TestCallbackDelegateBSTR(
            DelegateTesterBSTR callback)
        {
            // Invokes the callback once with a fixed string.
            callback("HelloWorld");
            return VSConstants.S_OK;
        }
       


        /// <summary>
        /// Invokes the callback once per value kind, with a label naming the kind, so a client can
        /// check how each one arrives.
        /// </summary>
        public int TestCallbackDelegateVARIANT(
            DelegateTesterVARIANT callback )
        {
            object oVal = "HelloWorld";
            callback("string", ref oVal);

            oVal = new string[] { "Hello", "World" };
            callback("array of string", ref oVal);

            oVal = new object[] { 999, 999.999, "Hello" };
            callback("array of object", ref oVal);

            oVal = new int[] { 999, 1000, 1001 };
            callback("array of int", ref oVal);

            oVal = new double[] { 999.9, 999.99, 999.999 };
            callback("array of double", ref oVal);

            oVal = new float[] { 999.9f, 999.99f, 999.999f };
            callback("array of float", ref oVal);

            return VSConstants.S_OK;
        }


        public int TestCallbackDelegateVARIANT2(
            DelegateTesterVARIANT2 callback)
        {
            // Two differently typed arrays in one call.
            object oVal1 = new string[] { "array of", "strings" };
            object oVal2 = new int[] { 999, 888 };
            callback(ref oVal1, ref oVal2);
            return VSConstants.S_OK;
        }

        public int TestCallbackDelegateSystemArrayAsVariant(
            DelegateTesterSystemArrayAsVariant callback)
        {
            // The array is passed through an object-typed ref parameter.
            Array val = new string[] { "array of", "strings" };
            object oVal = val;
            callback(ref oVal);
            return VSConstants.S_OK;
        }
        public int TestCallbackDelegateSystemArrayAsSafeArray(
            DelegateTesterSystemArrayAsSafeArray callback)
        {
            // The same kind of test, but the array goes through an Array-typed ref parameter
            // instead.
            Array val = new int[] { 1,3,5,7 };
            callback(ref val);
            return VSConstants.S_OK;
        }


        #endregion TEST
        #endregion LS
    }
}
