/*
 * Exercises DriverS7 against an S7-PLCSIM simulator reached through S7ProSim. Connected opens the
 * driver and asserts both NoError and a message showing the CPU went to RUN_P. Tests then set
 * states and scan modes, and write and read inputs, outputs, flags and data blocks. Output values
 * come only from inputs seen through the simulated CPU, so reads of them are polled with
 * User.Until. Failing calls are checked against the S7ProSim error codes kept as constants.
 */
using System;
using System.Linq;
using S7PROSIMLib;
using TORNERIA.Base;
using TORNERIA.S7;
using Xunit;

namespace TORNERIA.Tests
{
    public class S7Tests : IDisposable
    {
        /// <summary>
        /// S7ProSim HRESULTs for a generic failure, an invalid bit index and a call made without a
        /// connection.
        /// </summary>
        const int E_FAIL = unchecked((int)0x80004005);
        const int PS_E_BADBITNDX = unchecked((int)0x80040205);
        const int PS_E_NOTCONNECTED = unchecked((int)0x80040211);

        readonly DriverS7 _driver = new DriverS7();

        public S7Tests()
        {
            User.Start();
        }

        public void Dispose()
        {
            // Only an open driver is disconnected, since tests may already have disconnected
            // themselves.
            if (_driver.Connected)
                _driver.Disconnect();
        }

        DriverS7 Connected()
        {
            int hr = -1;
            // Forget clears earlier messages, so User.Saw can only match the state change this
            // connect causes.
            User.Forget();
            Assert.Equal(LsErrorCode.NoError, _driver.LsConnect(ref hr));
            Assert.True(User.Saw("PLCSim state changed to RUN_P"));
            return _driver;
        }

        [Fact]
        public void LsConnectRunsTheCpuAndLsDisconnectEndsIt()
        {
            int hr = -1;
            Connected();
            Assert.True(_driver.Connected);
            string state = null;
            Assert.Equal(0, _driver.QGetState(ref state));
            Assert.Equal("RUN_P", state);
            Assert.Equal(ScanModeConstants.S7EMU_SCANMODE_SETSCANTIME, _driver.GetScanMode());

            Assert.Equal(LsErrorCode.NoError, _driver.LsDisconnect(ref hr));
            Assert.False(_driver.Connected);
            // A second disconnect fails with S7PlsimCallFailed, and hr holds PS_E_NOTCONNECTED.
            Assert.Equal(LsErrorCode.S7PlsimCallFailed, _driver.LsDisconnect(ref hr));
            Assert.Equal(PS_E_NOTCONNECTED, hr);
        }

        [Fact]
        public void StatesAndScanModesAreSetAndAStateChangeIsNotified()
        {
            var driver = Connected();
            string state = null;
            Assert.Equal(0, driver.QSetState("STOP"));
            driver.QGetState(ref state);
            Assert.Equal("STOP", state);
            Assert.True(User.Saw("PLCSim state changed to STOP"));

            // An unknown state name fails with E_FAIL, shows "Invalid argument" followed by the
            // name, and leaves the state at STOP.
            Assert.Equal(E_FAIL, driver.QSetState("HALT"));
            Assert.True(User.Saw("Invalid argumentHALT"));
            driver.QGetState(ref state);
            Assert.Equal("STOP", state);

            // Each pair is a state setter and the state it must produce, checked with both
            // QGetState and the notification message.
            foreach (var step in new[] { Tuple.Create<Func<int>, string>(driver.QSetStateRun, "RUN"), Tuple.Create<Func<int>, string>(driver.QSetStateRunP, "RUN_P"), Tuple.Create<Func<int>, string>(driver.QSetStateStop, "STOP") })
            {
                User.Forget();
                Assert.Equal(0, step.Item1());
                driver.QGetState(ref state);
                Assert.Equal(step.Item2, state);
                Assert.True(User.Saw("PLCSim state changed to " + step.Item2));
            }

            Assert.Equal(0, driver.QSetScanMode(ScanModeConstants.S7EMU_SCANMODE_SINGLE));
            Assert.Equal(ScanModeConstants.S7EMU_SCANMODE_SINGLE, driver.GetScanMode());
            // 9 is outside the ScanModeConstants values and must be rejected.
            Assert.NotEqual(0, driver.QSetScanMode((ScanModeConstants)9));
        }

        [Fact]
        public void PointsFlagsAndDataBlockValuesAreWrittenAndRead()
        {
            var driver = Connected();
            object on = true, b = (byte)0x5a;
            // Input bit 3.2 and input byte 4 are written; the matching outputs are polled until
            // they show the same values.
            Assert.Equal(0, driver.QWriteInputPoint(3, 2, ref on));
            Assert.Equal(0, driver.QWriteInputPoint(4, 0, ref b));
            object q32 = null, q4 = null;
            Assert.True(User.Until(() =>
            {
                driver.QReadOutputPoint(3, 2, PointDataTypeConstants.S7EMU_PTDT_BOOL, ref q32);
                driver.QReadOutputPoint(4, 0, PointDataTypeConstants.S7EMU_PTDT_BYTE, ref q4);
                return Equals(q32, true) && Equals(q4, (byte)0x5a);
            }));

            // 0x81 has bit 7 set, so reading flag bit 7.7 as BOOL gives true.
            object flag = (byte)0x81, read = null;
            Assert.Equal(0, driver.QWriteFlagValue(7, 0, ref flag));
            Assert.Equal(0, driver.QReadFlagValue(7, 7, PointDataTypeConstants.S7EMU_PTDT_BOOL, ref read));
            Assert.Equal(true, read);

            // The word 0x1234 at byte 2 of data block 5 is stored high byte first, so reading that
            // byte gives 0x12. Reading block 6 fails.
            object word = (ushort)0x1234;
            Assert.Equal(0, driver.QWriteDataBlockValue(5, 2, 0, ref word));
            Assert.Equal(0, driver.QReadDataBlockValue(5, 2, 0, PointDataTypeConstants.S7EMU_PTDT_BYTE, ref read));
            Assert.Equal((byte)0x12, read);
            Assert.NotEqual(0, driver.QReadDataBlockValue(6, 0, 0, PointDataTypeConstants.S7EMU_PTDT_BYTE, ref read));
        }

        [Fact]
        public void TheInputImageShowsInTheOutputImage()
        {
            var driver = Connected();
            object image = new byte[] { 1, 2, 3 };
            Assert.Equal(0, driver.QWriteInputImage(10, ref image));
            object output = null;
            // The output image is polled until the three bytes written to the input image at
            // address 10 appear there.
            Assert.True(User.Until(() => driver.QReadOutputImage(10, 3, ImageDataTypeConstants.S7EMU_IMGDT_BYTE, ref output) == 0
                && ((byte[])output).SequenceEqual(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public void LsDeviceCallsWriteInputsAndFlagsAndReadOutputsAndFlags()
        {
            var driver = Connected();
            int hr = -1;
            LsErrorCode written = LsErrorCode.internalError, read = LsErrorCode.internalError;
            var bytes = new byte[] { 9, 8, 7, 6 };
            // Inputs are write-only and outputs read-only through these calls, so the check writes
            // I20 and polls Q20 for the same bytes. Flags (M) can be both written and read.
            HostBuffer.RoundTrip(bytes, buffer => driver.LsWriteDevice(ref hr, "I", 20, 4, buffer, ref written), buffer => { });
            Assert.Equal(LsErrorCode.NoError, written);
            Assert.True(User.Until(() => HostBuffer.RoundTrip(bytes, buffer => { }, buffer => driver.LsReadDevice(ref hr, "Q", 20, 4, buffer, ref read)).SequenceEqual(bytes)));
            Assert.Equal(LsErrorCode.NoError, read);

            Assert.Equal(new byte[] { 9, 8, 7 }, HostBuffer.RoundTrip(new byte[] { 9, 8, 7 },
                buffer => driver.LsWriteDevice(ref hr, "M", 30, 3, buffer, ref written),
                buffer => driver.LsReadDevice(ref hr, "M", 30, 3, buffer, ref read)));
            Assert.Equal(LsErrorCode.NoError, written);

            HostBuffer.RoundTrip(new byte[1],
                buffer => driver.LsWriteDevice(ref hr, "Q", 0, 1, buffer, ref written),
                buffer => driver.LsReadDevice(ref hr, "I", 0, 1, buffer, ref read));
            Assert.Equal(LsErrorCode.InvalidMemoryAddress, written);
            Assert.Equal(LsErrorCode.InvalidMemoryAddress, read);

            // M-1 fails and M0 does: the call fails.
            HostBuffer.RoundTrip(new byte[2],
                buffer => driver.LsWriteDevice(ref hr, "M", -1, 2, buffer, ref written),
                buffer => driver.LsReadDevice(ref hr, "M", -1, 2, buffer, ref read));
            Assert.Equal(LsErrorCode.S7PlsimCallFailed, written);
            Assert.Equal(LsErrorCode.S7PlsimCallFailed, read);
        }

        [Theory]
        [InlineData(4)]
        [InlineData(5)]
        public void DataBlockBytesReadBackAsWritten(int length)
        {
            var driver = Connected();
            // Lengths 4 and 5 cover a byte count that divides evenly into words and one that
            // leaves a single byte over.
            var bytes = new byte[] { 0x41, 0x42, 0x43, 0x44, 0x45 }.Take(length).ToArray();
            int hr = -1;
            LsErrorCode written = LsErrorCode.internalError, read = LsErrorCode.internalError;
            Assert.Equal(bytes, HostBuffer.RoundTrip(bytes,
                buffer => driver.LsWriteDataBlock(ref hr, 3, 1, length, buffer, ref written),
                buffer => driver.LsReadDataBlock(ref hr, 3, 1, length, buffer, ref read)));
            Assert.Equal(LsErrorCode.NoError, written);
            Assert.Equal(LsErrorCode.NoError, read);

            // A read from data block 4 fails with S7PlsimCallFailed.
            HostBuffer.RoundTrip(new byte[1], buffer => { }, buffer => driver.LsReadDataBlock(ref hr, 4, 0, 1, buffer, ref read));
            Assert.Equal(LsErrorCode.S7PlsimCallFailed, read);
        }

        [Fact]
        public void AFailedCallGivesItsCodeAndText()
        {
            object on = true;
            // Without a connection the call returns PS_E_NOTCONNECTED; its text is the code name,
            // a colon and the description.
            Assert.Equal(PS_E_NOTCONNECTED, _driver.QWriteInputPoint(0, 0, ref on));
            string text;
            Assert.Equal(0, _driver.QGetErrorString(PS_E_NOTCONNECTED, out text));
            Assert.Equal("PS_E_NOTCONNECTED:S7ProSim is not connected to S7-PLCSIM", text);

            var driver = Connected();
            Assert.Equal(PS_E_BADBITNDX, driver.QWriteInputPoint(0, 9, ref on));
            Assert.Equal(LsErrorCode.NoError, driver.LsGetVendorSpecificErrorString(PS_E_BADBITNDX, out text));
            Assert.Equal("PS_E_BADBITNDX:Bit index is invalid", text);
            // An unknown code gives S7PlsimCallFailed instead of a text.
            Assert.Equal(LsErrorCode.S7PlsimCallFailed, driver.LsGetVendorSpecificErrorString(12345, out text));

            User.Forget();
            // With Debug verbosity the failing call also shows its description, which User.Saw
            // finds after Forget.
            driver.Verbosity = MessageBoxVerbosity.Debug;
            Assert.Equal(PS_E_BADBITNDX, driver.QWriteInputPoint(0, 9, ref on));
            Assert.True(User.Saw("Bit index is invalid"));
        }

        [Fact]
        public void MonitoredOutputAndFlagChangesReachTheCallbackUntilClearedOrStopped()
        {
            var driver = Connected();
            var changes = new Changes();
            int q, m, rejected;
            // Output bit Q40.1 and flag byte M41 can be monitored; input I42 is rejected.
            Assert.Equal(0, driver.QAddMonitorSymbol("Q40.1", out q));
            Assert.Equal(0, driver.QAddMonitorSymbol("M41", out m));
            Assert.NotEqual(0, driver.QAddMonitorSymbol("I42", out rejected));
            string address;
            Assert.Equal(0, driver.QGetAddressFromHandle(q, out address));
            Assert.Equal("Q40.1", address);

            changes.Start(driver);
            // The first report for M41 is its current value, 0.
            Assert.True(changes.Arrived(m, (byte)0));
            object on = true, flag = (byte)3;
            // Writing input 40.1 shows up on the monitored output Q40.1, and the flag write on M41
            // arrives as 3.
            driver.QWriteInputPoint(40, 1, ref on);
            driver.QWriteFlagValue(41, 0, ref flag);
            Assert.True(changes.Arrived(q, true));
            Assert.True(changes.Arrived(m, (byte)3));
            changes.Restart(driver, () => { flag = (byte)5; driver.QWriteFlagValue(41, 0, ref flag); }, m, (byte)5);

            // Removing q makes its handle unresolvable. Clearing then drops M41 too, so a later
            // flag write brings no report within 300 ms.
            Assert.Equal(0, driver.QRemoveMonitorSymbol(q));
            Assert.NotEqual(0, driver.QGetAddressFromHandle(q, out address));
            Assert.Equal(0, driver.QClearMonitorSymbols());
            changes.Clear();
            flag = (byte)4;
            driver.QWriteFlagValue(41, 0, ref flag);
            Assert.False(changes.Arrived(m, (byte)4, 300));

            // A thread still running would report the first value of a symbol added now.
            Assert.Equal(0, driver.QStopMonitor());
            System.Threading.Thread.Sleep(300);
            Assert.Equal(0, driver.QAddMonitorSymbol("M43", out m));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(0, changes.Count);
        }
    }
}
