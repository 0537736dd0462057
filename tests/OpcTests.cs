/*
 * Exercises DriverOPC against the simulated OPC servers Server1 and Server2 and their address
 * space under Line1. Connected opens a local server and asserts enumOk, and Dispose disconnects.
 * WriteRead and HostBuffer.RoundTrip check array and string tags byte by byte. The helpers
 * LsWriteDeviceHelper and LsReadDeviceHelper set and read single items and give typed values back,
 * such as sbyte for SINT items and short for Level. Dialog tests answer forms through User.Answer.
 * Callback tests record what each registered delegate receives, and monitor tests wait for values
 * through Changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using OPCAutomation;
using TORNERIA.Base;
using TORNERIA.OPC;
using Xunit;

namespace TORNERIA.Tests
{
    public class OpcTests : IDisposable
    {
        /// <summary>
        /// ProgIDs of the two simulated servers. Server1 offers a single topic and Server2 offers
        /// two, which is the difference the topic test relies on.
        /// </summary>
        const string Server1 = "Simulated.OPCServer.1";
        const string Server2 = "Simulated.OPCServer.2";
        /// <summary>
        /// Counts is a SINT[3,4] array tag, so valid indexes run from [0][0] to [2][3].
        /// </summary>
        const string Counts = "Line1.Device1.Counts";

        readonly DriverOPC _driver = new DriverOPC();

        public OpcTests()
        {
            User.Start();
        }

        public void Dispose()
        {
            // The dialog answer is static and is cleared so it cannot carry into another test; the
            // disconnect result is ignored, since a test may already have disconnected.
            User.Answer = null;
            string error;
            _driver.LsDisconnect(out error);
        }

        DriverOPC Connected(string server = Server1)
        {
            string error;
            Assert.Equal(LsErrorCode.enumOk, _driver.LsConnectLocal(out error, server));
            return _driver;
        }

        /// <summary>
        /// Writes the bytes through LsWriteDevice, then reads them back through LsReadDevice.
        /// </summary>
        byte[] WriteRead(string start, int offset, byte[] bytes, string dataType, out string error, out LsErrorCode err)
        {
            // code starts at internalError, so a write that never sets it counts as a failure.
            string message = null;
            var code = LsErrorCode.internalError;
            var result = HostBuffer.RoundTrip(bytes,
                buffer => _driver.LsWriteDevice(out message, start, offset, bytes.Length, LsDataType.twosComplement0, dataType, buffer, ref code),
                buffer => { if (code == LsErrorCode.enumOk) _driver.LsReadDevice(out message, start, offset, bytes.Length, LsDataType.twosComplement1, dataType, buffer, ref code); });
            error = message;
            err = code;
            return result;
        }

        [Fact]
        public void GenerateTagsWalksTheArrayRowMajorFromTheStartElement()
        {
            // Row-major walk over a 3 by 4 array: after [1][3] the column wraps to 0 and the row
            // goes up, so 3 tags from [1][2] end at [2][0].
            var tags = _driver.GenerateTags("Prog.Arr[1][2]", 3, LsDataType.twosComplement0, "SINT[3,4]").ToArray();
            Assert.Equal(new[] { "Prog.Arr[1][2]", "Prog.Arr[1][3]", "Prog.Arr[2][0]" }, tags);
            Assert.Equal(new[] { "Prog.A[1][3]", "Prog.A[2][0]" }, _driver.GenerateTags("Prog.A[1][3]", 2, LsDataType.twosComplement0, "SINT[3,4]"));
        }

        [Fact]
        public void LocalAndRemoteServerListsNameTheServedProgIds()
        {
            string error;
            string[] local, remote;
            Assert.Equal(LsErrorCode.enumOk, _driver.LsGetLocalServerList(out error, out local));
            Assert.Equal(new[] { Server1, Server2 }, local);
            // Asking for the server list of this machine by host name must give the same list as
            // the local call.
            Assert.Equal(VSConstants.S_OK, _driver.QGetRemoteServerList(out error, Dns.GetHostName(), out remote));
            Assert.Equal(local, remote);
        }

        [Fact]
        public void ServerDialogGivesTheChosenServerOrFailsWhenCancelled()
        {
            string error, server;
            User.Answer = form =>
            {
                // The handler picks the Server2 radio button and accepts; on cancel the call
                // returns internalError and a null server.
                form.SelectRadioButton(Server2);
                form.AcceptButton.PerformClick();
            };
            Assert.Equal(LsErrorCode.enumOk, _driver.LsDialogGetLocalOpcServer(out error, out server));
            Assert.Equal(Server2, server);

            User.Answer = form => form.CancelButton.PerformClick();
            Assert.Equal(LsErrorCode.internalError, _driver.LsDialogGetLocalOpcServer(out error, out server));
            Assert.Null(server);
        }

        [Fact]
        public void ConnectingLocallyCreatesTheLsGroupAndAnUnknownServerFails()
        {
            string error;
            // An unknown ProgID fails with E_FAIL, and the error text carries the COM message
            // "Invalid class string".
            Assert.Equal(VSConstants.E_FAIL, _driver.QConnect(out error, "No.Such.Server", string.Empty));
            Assert.Contains("Invalid class string", error);

            Connected();
            Assert.True(_driver.Connected);
            // Connecting creates one group named LsOpcGroup, and it is the only group listed.
            Assert.Equal("LsOpcGroup", _driver.LsOpcGroup.Name);
            string[] groups;
            _driver.QGetAllGroups(out error, out groups);
            Assert.Equal(new[] { "LsOpcGroup" }, groups);

            // After a disconnect and a reconnect, the helpers still write and read Level, which
            // shows the group is set up again on each connect.
            _driver.LsWriteDeviceHelper("Line1.Device2.Level", 1);
            Assert.Equal(LsErrorCode.enumOk, _driver.LsDisconnect(out error));
            Assert.False(_driver.Connected);
            Connected();
            _driver.LsWriteDeviceHelper("Line1.Device2.Level", 2);
            Assert.Equal((short)2, _driver.LsReadDeviceHelper("Line1.Device2.Level"));
        }

        [Fact]
        public void BrowsingWalksBranchesAndLeaves()
        {
            var driver = Connected();
            string error;
            string[] found;
            // An empty path lists the top branches; an unknown branch returns E_FAIL.
            Assert.Equal(VSConstants.S_OK, driver.QBrowserGetBranches(out error, "", out found));
            Assert.Equal(new[] { "Line1" }, found);
            driver.QBrowserGetBranches(out error, "Line1", out found);
            Assert.Equal(new[] { "Device1", "Device2" }, found);
            Assert.Equal(VSConstants.E_FAIL, driver.QBrowserGetBranches(out error, "Line1.Nowhere", out found));

            Assert.Equal(VSConstants.S_OK, driver.QBrowserGetSymbols(out error, "Line1.Device1", out found));
            Assert.Equal(new[] { "Counts", "Names", "Speed" }, found);
            // QBrowserGetAllSymbols gives fully qualified leaf names under the branch. The order
            // of all branches is not relied on, so they are sorted before the comparison.
            Assert.Equal(VSConstants.S_OK, driver.QBrowserGetAllSymbols(out error, "Line1", out found));
            Assert.Equal(new[] { Counts, "Line1.Device1.Names", "Line1.Device1.Speed", "Line1.Device2.Level" }, found);
            Assert.Equal(VSConstants.S_OK, driver.QBrowserGetAllBranches(out error, out found));
            Assert.Equal(new[] { "Line1.Device1", "Line1.Device2" }, found.OrderBy(b => b));
        }

        [Fact]
        public void OneTopicIsTakenWithoutADialogAndSeveralThroughIt()
        {
            var offered = new List<string>();
            string chosen = null;
            // The handler records the offered topics and the preselected one, then accepts without
            // changing the choice.
            User.Answer = form =>
            {
                offered.AddRange(User.Choices(form, out chosen));
                form.AcceptButton.PerformClick();
            };
            string error, topic;
            string[] topics;
            var driver = Connected(Server1);
            Assert.Equal(LsErrorCode.enumOk, driver.LsGetAllTopics(out error, out topics));
            Assert.Equal(new[] { "Line1" }, topics);
            Assert.Equal(LsErrorCode.enumOk, driver.LsDialogGetTopicOnDemand(out error, out topic));
            Assert.Equal("Line1", topic);
            // Server1 has the single topic Line1, so it is taken without showing the dialog and
            // nothing is offered.
            Assert.Empty(offered);

            driver.LsDisconnect(out error);
            Connected(Server2);
            Assert.Equal(LsErrorCode.enumOk, driver.LsDialogGetTopicOnDemand(out error, out topic));
            // Server2 has two topics, so the dialog appears and its preselected first entry opc_te
            // is chosen and becomes DefaultAccessPath.
            Assert.Equal(new[] { "opc_te", "Line2" }, offered);
            Assert.Equal("opc_te", chosen);
            Assert.Equal("opc_te", topic);
            Assert.Equal("opc_te", driver.DefaultAccessPath);
            // With the access path set, the item name starts at Device1 and not at Line1.
            driver.LsWriteDeviceHelper("Device1.Counts[2][1]", 9);
            Assert.Equal((sbyte)9, driver.LsReadDeviceHelper("Device1.Counts[2][1]"));
        }

        [Fact]
        public void GroupsTakeItemsByNameAndGiveThemBack()
        {
            var driver = Connected();
            string error;
            OPCGroup group, again;
            Assert.Equal(VSConstants.S_OK, driver.QCreateGroup(out error, "Mine", out group));
            // Group names are unique: a second Mine fails, and listing shows both groups.
            Assert.Equal(VSConstants.E_FAIL, driver.QCreateGroup(out error, "Mine", out again));
            string[] groups;
            driver.QGetAllGroups(out error, out groups);
            Assert.Equal(new[] { "LsOpcGroup", "Mine" }, groups);

            int hServer;
            Assert.Equal(VSConstants.S_OK, driver.QAddItemToGroup2(out error, "Mine", "Line1.Device1.Speed", out hServer));
            // An unknown group gives E_INVALIDARG, while an unknown item in a known group gives
            // E_FAIL.
            Assert.Equal(VSConstants.E_INVALIDARG, driver.QAddItemToGroup2(out error, "Other", "Line1.Device1.Speed", out hServer));
            Assert.Equal(VSConstants.E_FAIL, driver.QAddItemToGroup2(out error, "Mine", "Line1.Device1.Nothing", out hServer));

            OPCItem item, same;
            Assert.Equal(VSConstants.S_OK, driver.QGetOPCItem2(out error, group, "Line1.Device1.Speed", out item));
            // Looking the item up by its server handle gives back the same OPCItem instance that
            // the name lookup found.
            Assert.Equal(VSConstants.S_OK, driver.QGetOPCItem(out error, group, item.ServerHandle, out same));
            Assert.Same(item, same);
            // Row 3 is past the last row of Counts, so no such item exists.
            Assert.Equal(VSConstants.E_FAIL, driver.QGetOPCItem2(out error, driver.LsOpcGroup, Counts + "[3][0]", out item));
        }

        [Fact]
        public void ArrayTagBytesReadBackAcrossARowAndFromAnOffset()
        {
            Connected();
            string error;
            LsErrorCode err;
            // Six bytes from [0][2] fill [0][2], [0][3], then wrap to row 1: [1][0] gets 3 and
            // [1][2] gets 0x80, which as SINT is -128.
            var bytes = new byte[] { 1, 2, 3, 0xff, 0x80, 7 };
            Assert.Equal(bytes, WriteRead(Counts + "[0][2]", 0, bytes, "SINT[3,4]", out error, out err));
            Assert.Equal(LsErrorCode.enumOk, err);
            Assert.Equal((sbyte)3, _driver.LsReadDeviceHelper(Counts + "[1][0]"));
            Assert.Equal((sbyte)-128, _driver.LsReadDeviceHelper(Counts + "[1][2]"));

            // A byte offset of 2 from [2][0] starts the write at [2][2], so 5 and 6 land in [2][2]
            // and [2][3].
            Assert.Equal(new byte[] { 5, 6 }, WriteRead(Counts + "[2][0]", 2, new byte[] { 5, 6 }, "SINT[3,4]", out error, out err));
            Assert.Equal((sbyte)6, _driver.LsReadDeviceHelper(Counts + "[2][3]"));

            // Starting at row 3, or writing 2 bytes from the last element [2][3], runs past the
            // array and fails with "Array bound". Writing INT to a SINT tag gives "Type mismatch".
            WriteRead(Counts + "[3][0]", 0, new byte[1], "SINT[3,4]", out error, out err);
            Assert.Equal(LsErrorCode.internalError, err);
            Assert.Contains("Array bound", error);
            WriteRead(Counts + "[2][3]", 0, new byte[2], "SINT[3,4]", out error, out err);
            Assert.Contains("Array bound", error);
            WriteRead(Counts + "[0][0]", 0, new byte[1], "INT[3,4]", out error, out err);
            Assert.Equal(LsErrorCode.internalError, err);
            Assert.Contains("Type mismatch", error);
        }

        [Fact]
        public void StringTagsReadBackFromFixedSlots()
        {
            Connected();
            // Two slots of 8 bytes each, holding "abc" and "hello", go to two consecutive Names
            // elements starting at Names[1].
            var slots = new byte[16];
            System.Text.Encoding.ASCII.GetBytes("abc").CopyTo(slots, 0);
            System.Text.Encoding.ASCII.GetBytes("hello").CopyTo(slots, 8);
            string error = null;
            LsErrorCode written = LsErrorCode.internalError, read = LsErrorCode.internalError;
            Assert.Equal(slots, HostBuffer.RoundTrip(slots,
                buffer => _driver.LsWriteStringDevice(out error, "Line1.Device1.Names[1]", 0, 8, 2, "STRING[4]", buffer, ref written),
                buffer => _driver.LsReadStringDevice(out error, "Line1.Device1.Names[1]", 0, 8, 2, "STRING[4]", buffer, ref read)));
            Assert.Equal(LsErrorCode.enumOk, written);
            Assert.Equal(LsErrorCode.enumOk, read);
            // The second slot ended up in Names[2].
            Assert.Equal("hello", _driver.LsReadDeviceHelper("Line1.Device1.Names[2]"));

            // Speed is not a string item, so a string read from it fails with "Expected string".
            HostBuffer.RoundTrip(new byte[8], buffer => { }, buffer => _driver.LsReadStringDevice(out error, "Line1.Device1.Speed", 0, 8, 1, "STRING[4]", buffer, ref read));
            Assert.Equal(LsErrorCode.internalError, read);
            Assert.Contains("Expected string", error);
        }

        [Fact]
        public void SingleItemHelpersWriteAndReadAndShowAFailure()
        {
            var driver = Connected();
            driver.LsWriteDeviceHelper("Line1.Device2.Level", 1234);
            Assert.Equal((short)1234, driver.LsReadDeviceHelper("Line1.Device2.Level"));

            User.Forget();
            // "many" cannot be converted for Level. The helper throws a FormatException, and the
            // message shown contains "format".
            Assert.Throws<FormatException>(() => driver.LsWriteDeviceHelper("Line1.Device2.Level", "many"));
            Assert.True(User.Saw("format"));

            User.Forget();
            // An unknown item throws a COMException for both the write and the read, and the write
            // shows the server's text.
            Assert.Throws<COMException>(() => driver.LsWriteDeviceHelper("Line1.Device2.Nothing", 1));
            Assert.True(User.Saw("not in the server address space"));
            Assert.Throws<COMException>(() => driver.LsReadDeviceHelper("Line1.Device2.Nothing"));
        }

        [Fact]
        public void AWriteReachesTheRawAndTheCustomDataChangeCallbacks()
        {
            var driver = Connected();
            var raw = new List<object>();
            var custom = new List<object>();
            // Both handlers record the first value of each data change; the raw one gets Arrays
            // and the custom one gets objects holding arrays.
            driver.QSetEventHandlerGroupRaw_DataChange((int id, int n, ref Array handles, ref Array values, ref Array qualities, ref Array times) => raw.Add(values.GetValue(0)));
            driver.QSetEventHandler_OpcDataChange((int id, int n, ref object handles, ref object values, ref object qualities, ref object times) => custom.Add(((Array)values).GetValue(0)));
            driver.LsWriteDeviceHelper("Line1.Device1.Speed", 33);
            Assert.Equal(new object[] { (sbyte)33 }, raw);
            Assert.Equal(new object[] { (sbyte)33 }, custom);

            // Writing null to a string element reaches the raw handler as a null value.
            driver.LsWriteDeviceHelper("Line1.Device1.Names[0]", null);
            Assert.Null(raw.Last());
        }

        [Fact]
        public void TestCallsRunEachCallbackWithItsSample()
        {
            var calls = new List<string>();
            _driver.QSetEventHandlerGroupRaw_AsyncCancelComplete(id => calls.Add("cancel " + id));
            _driver.QSetEventHandlerGroupRaw_DataChange((int id, int n, ref Array h, ref Array v, ref Array q, ref Array t) => calls.Add("raw " + n + " " + v.Length));
            _driver.QSetEventHandler_OpcDataChange((int id, int n, ref object h, ref object v, ref object q, ref object t) => calls.Add("custom " + n + " " + string.Join(",", ((Array)h).Cast<object>())));
            // The test call fires the registered group callbacks with fixed sample data, and the
            // recorded order is cancel, custom, then raw.
            Assert.Equal(VSConstants.S_OK, _driver.TestGroupEventCallbackDelegate(null));
            Assert.Equal(new[] { "cancel 369", "custom 200 hello,world", "raw 200 3" }, calls);

            calls.Clear();
            _driver.TestCallbackDelegateBSTR(s => calls.Add(s));
            _driver.TestCallbackDelegateVARIANT((string name, ref object o) => calls.Add(name + ":" + ((o as Array)?.Length ?? 1)));
            _driver.TestCallbackDelegateVARIANT2((ref object a, ref object b) => calls.Add(((Array)a).Length + "+" + ((Array)b).Length));
            _driver.TestCallbackDelegateSystemArrayAsVariant((ref object o) => calls.Add("variant " + ((Array)o).Length));
            _driver.TestCallbackDelegateSystemArrayAsSafeArray((ref Array a) => calls.Add("safearray " + string.Join(",", a.Cast<int>())));
            // Each tester passes its own sample. The VARIANT tester is called once for each sample
            // kind, giving one entry each, and the last two compare array lengths and contents.
            Assert.Equal(new[] { "HelloWorld", "string:1", "array of string:2", "array of object:3", "array of int:3", "array of double:3", "array of float:3", "2+2", "variant 2", "safearray 1,3,5,7" }, calls);
        }

        [Fact]
        public void DelegateHelperTurnsFunctionPointersBackIntoDelegates()
        {
            // Each delegate is turned into a function pointer and back through the helper; the
            // locals keep the delegates referenced while their pointers are called.
            IDelegateHelperOPC helper = new DelegateHelperOPC();
            var calls = new List<string>();
            DelegateTesterBSTR bstr = s => calls.Add(s);
            DIOPCGroupEvent_AsyncCancelCompleteEventHandler cancel = id => calls.Add("cancel " + id);
            DelegateTesterSystemArrayAsVariant variant = (ref object o) => calls.Add("variant");

            helper.CreateDelegate_BSTR(Marshal.GetFunctionPointerForDelegate(bstr))("text");
            helper.CreateDelegateRaw_AsyncCancelComplete(Marshal.GetFunctionPointerForDelegate(cancel))(5);
            // The rebuilt delegate is passed to the driver's tester, which calls it with its
            // sample.
            _driver.TestCallbackDelegateSystemArrayAsVariant(helper.CreateDelegate_SystemArrayAsVariant(Marshal.GetFunctionPointerForDelegate(variant)));
            Assert.Equal(new[] { "text", "cancel 5", "variant" }, calls);
        }

        [Fact]
        public void MonitoredItemChangesReachTheCallbackUntilClearedOrStopped()
        {
            var driver = Connected();
            var changes = new Changes();
            // Speed is set to 1 first, so the first report after Start is 1.
            driver.LsWriteDeviceHelper("Line1.Device1.Speed", 1);
            int handle;
            Assert.Equal(VSConstants.S_OK, driver.QAddMonitorSymbol("Line1.Device1.Speed", out handle));
            string address;
            Assert.Equal(VSConstants.S_OK, driver.QGetAddressFromHandle(handle, out address));
            Assert.Equal("Line1.Device1.Speed", address);

            changes.Start(driver);
            Assert.True(changes.Arrived(handle, (sbyte)1));
            driver.LsWriteDeviceHelper("Line1.Device1.Speed", 2);
            Assert.True(changes.Arrived(handle, (sbyte)2));
            changes.Restart(driver, () => driver.LsWriteDeviceHelper("Line1.Device1.Speed", 5), handle, (sbyte)5);

            // Clearing removes every monitored symbol: the handle no longer resolves, and a write
            // brings no report within 300 ms.
            Assert.Equal(VSConstants.S_OK, driver.QClearMonitorSymbols());
            Assert.Equal(VSConstants.E_FAIL, driver.QGetAddressFromHandle(handle, out address));
            driver.LsWriteDeviceHelper("Line1.Device1.Speed", 3);
            Assert.False(changes.Arrived(handle, (sbyte)3, 300));

            // A thread still running would report the first value of a symbol added now.
            Assert.Equal(VSConstants.S_OK, driver.QStopMonitor());
            System.Threading.Thread.Sleep(300);
            changes.Clear();
            driver.QAddMonitorSymbol("Line1.Device1.Speed", out handle);
            System.Threading.Thread.Sleep(300);
            Assert.Equal(0, changes.Count);
        }
    }
}
