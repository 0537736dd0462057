/*
 * Exercises the Mitsubishi-style driver DriverMX against its test doubles, one connection per test
 * instance. The constructor calls User.Start, and User.Answer supplies the dialog handler for
 * tests that open a form. User.Forget and User.Saw check which messages were shown. Connected
 * opens the driver and asserts success. RoundTrip sends a write and then a read through
 * HostBuffer.RoundTrip, and the tests compare the bytes read back and the error codes of both
 * calls. Monitoring tests use Changes to wait for callback values; they stop the monitor and sleep
 * before asserting that nothing more arrives.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ACTLLTLib;
using Microsoft.VisualStudio;
using TORNERIA.Base;
using TORNERIA.MX;
using Xunit;

namespace TORNERIA.Tests
{
    public class MxTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new MxTests for each test, so every test gets its own driver, and Dispose
        /// releases it.
        /// </summary>
        readonly DriverMX _driver = new DriverMX();

        public MxTests()
        {
            User.Start();
        }

        public void Dispose()
        {
            // User.Answer is static, so it is cleared here; otherwise a dialog handler set by one
            // test would still answer the next test's dialogs.
            User.Answer = null;
            _driver.Dispose();
        }

        /// <summary>
        /// Connects the shared driver with the given CPU type and fails the test unless the error
        /// code comes back as NoError. err starts as internalError, so a call that never sets it
        /// still fails the assertion.
        /// </summary>
        DriverMX Connected(MxCpuType cpuType = MxCpuType.Q06CPU)
        {
            int hr = 0;
            var err = LsErrorCode.internalError;
            _driver.LsConnect(ref hr, cpuType, ref err);
            Assert.Equal(LsErrorCode.NoError, err);
            return _driver;
        }

        /// <summary>
        /// The lambdas write into the locals written and read and not into the out parameters,
        /// because C# forbids using out parameters inside a lambda. Their values are copied out
        /// once both calls have run.
        /// </summary>
        static byte[] RoundTrip(DriverMX driver, string device, int byteIndex, byte[] bytes, out LsErrorCode writeErr, out LsErrorCode readErr)
        {
            int hr = 0;
            LsErrorCode written = LsErrorCode.internalError, read = LsErrorCode.internalError;
            var result = HostBuffer.RoundTrip(bytes,
                buffer => driver.LsWriteDevice(ref hr, device, byteIndex, bytes.Length, buffer, ref written),
                buffer => driver.LsReadDevice(ref hr, ref read, device, byteIndex, bytes.Length, buffer));
            writeErr = written;
            readErr = read;
            return result;
        }

        [Fact]
        public void CpuTypeDialogPreselectsQ25CpuAndGivesTheChoiceOrFailsWhenCancelled()
        {
            string[] choices = null;
            string preselected = null;
            // The handler records the offered radio-button texts and the preselected one, then
            // picks FX2NCPU and accepts the dialog.
            User.Answer = form =>
            {
                choices = User.Choices(form, out preselected);
                form.SelectRadioButton(MxCpuType.FX2NCPU);
                form.AcceptButton.PerformClick();
            };
            MxCpuType cpuType;
            int hr = 0;
            Assert.Equal(LsErrorCode.NoError, _driver.LsDialogGetCpuType(ref hr, out cpuType));
            Assert.Equal(MxCpuType.FX2NCPU, cpuType);
            Assert.Equal("Q25CPU", preselected);
            Assert.DoesNotContain("Undefined", choices);
            Assert.Contains("Q26UDHCPU", choices);

            // On cancel the call returns E_FAIL and cpuType holds Q25CPU, the same value the
            // dialog preselected above.
            User.Answer = form => form.CancelButton.PerformClick();
            Assert.Equal(VSConstants.E_FAIL, _driver.QDialogGetCpuType(out cpuType));
            Assert.Equal(MxCpuType.Q25CPU, cpuType);
        }

        [Fact]
        public void ConnectGivesTheCpuTypeAndDisconnectEndsIt()
        {
            string cpu;
            int code;
            // Before any connect, asking for the CPU type must fail.
            Assert.NotEqual(VSConstants.S_OK, _driver.QGetCpuType(out cpu, out code));

            Connected(MxCpuType.Q06CPU);
            Assert.True(_driver.Connected);
            Assert.Equal(VSConstants.S_OK, _driver.QGetCpuType(out cpu, out code));
            Assert.Equal("Q06CPU", cpu);
            Assert.Equal((int)MxCpuType.Q06CPU, code);

            // hr starts at -1 so the S_OK assertion proves that LsDisconnect set it.
            int hr = -1;
            Assert.Equal(LsErrorCode.NoError, _driver.LsDisconnect(ref hr));
            Assert.Equal(VSConstants.S_OK, hr);
            Assert.False(_driver.Connected);
            Assert.NotEqual(VSConstants.S_OK, _driver.QGetCpuType(out cpu, out code));
        }

        [Fact]
        public void WrittenDeviceBytesReadBackForWordKGroupAndOtherBitDevices()
        {
            var driver = Connected();
            // Words are little-endian: bytes 2 and 3 (0xcd, 0xab) written from D10 land in D11 as
            // 0xabcd.
            var bytes = new byte[] { 0x34, 0x12, 0xcd, 0xab };
            LsErrorCode writeErr, readErr;

            Assert.Equal(bytes, RoundTrip(driver, "D", 10, bytes, out writeErr, out readErr));
            Assert.Equal(LsErrorCode.NoError, writeErr);
            Assert.Equal(LsErrorCode.NoError, readErr);
            int value;
            driver.GetDevice("D11", out value);
            Assert.Equal(0xabcd, value);

            // For bit device M the byte index counts 8 bits, so byte 2 starts at M16, and K4M16
            // reads 4 digits of 4 bits (M16 to M31) as 0x1234.
            Assert.Equal(bytes, RoundTrip(driver, "M", 2, bytes, out writeErr, out readErr));
            driver.GetDevice("K4M16", out value);
            Assert.Equal(0x1234, value);

            // Byte 1 of TS starts at TS8. 0x05 sets bits 0 and 2, so TS8 and TS10 are on and TS9
            // is off.
            Assert.Equal(new byte[] { 0x05, 0x80 }, RoundTrip(driver, "TS", 1, new byte[] { 0x05, 0x80 }, out writeErr, out readErr));
            Assert.Equal(LsErrorCode.NoError, readErr);
            driver.GetDevice("TS10", out value);
            Assert.Equal(1, value);
            driver.GetDevice("TS9", out value);
            Assert.Equal(0, value);

            // The assertions expect both calls on Q to fail with VendorSpecificFailure.
            RoundTrip(driver, "Q", 0, new byte[] { 0xee, 0xee }, out writeErr, out readErr);
            Assert.Equal(LsErrorCode.VendorSpecificFailure, writeErr);
            Assert.Equal(LsErrorCode.VendorSpecificFailure, readErr);

            // A 3-byte length for word device D is not a whole number of words, and both calls
            // report WrongOffsetLength.
            RoundTrip(driver, "D", 0, new byte[3], out writeErr, out readErr);
            Assert.Equal(LsErrorCode.WrongOffsetLength, writeErr);
            Assert.Equal(LsErrorCode.WrongOffsetLength, readErr);

            int hr = 0;
            driver.LsDisconnect(ref hr);
            // Once disconnected, the read fails with VendorSpecificFailure.
            RoundTrip(driver, "D", 0, new byte[2], out writeErr, out readErr);
            Assert.Equal(LsErrorCode.VendorSpecificFailure, readErr);
        }

        [Fact]
        public void WordDeviceHelpersWriteAndReadWords()
        {
            var driver = Connected();
            driver.WriteWordDevice("D100", 0x1234);
            driver.WriteWordDevice("D101", new byte[] { 0x78, 0x56 });
            // Both overloads of WriteWordDevice, an int and a two-byte array, store the same
            // little-endian layout.
            Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56 }, driver.ReadWordDevice("D100").Concat(driver.ReadWordDevice("D101")));

            // The device list is newline-separated. W1A uses hexadecimal addressing, and 0xfffe
            // reads back as the bytes fe ff.
            driver.WriteWordDevices("D200\nW1A", new ushort[] { 1, 0xfffe });
            Assert.Equal(new byte[] { 1, 0, 0xfe, 0xff }, driver.ReadWordDevices("D200\nW1A", 2));

            driver.WriteWordDevices("D300\nD301", new byte[] { 0x12, 0x34, 0x56, 0x78 });
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, driver.ReadWordDevices("D300\nD301", 2));
        }

        [Fact]
        public void FillCallsSetTheDeviceMemory()
        {
            var driver = Connected();
            int value;
            // FillD(0x1234, 0, 4) fills D0 to D3: D3 holds the value and D4 stays 0.
            Assert.Equal(0, driver.FillD(0x1234, 0, 4));
            driver.GetDevice("D3", out value);
            Assert.Equal(0x1234, value);
            driver.GetDevice("D4", out value);
            Assert.Equal(0, value);

            // FillM(true) sets M4064 to M4095, read as 32 set bits, which is -1 as an int, and
            // leaves M4096 clear.
            Assert.Equal(0, driver.FillM(true));
            driver.GetDevice("K8M4064", out value);
            Assert.Equal(-1, value);
            driver.GetDevice("M4096", out value);
            Assert.Equal(0, value);

            // On the Q06CPU default, X is hexadecimal, so 64 bits from X0 end at X3F: K8X20 covers
            // X20 to X3F (-1) and X40 stays 0.
            Assert.Equal(0, driver.FillX(true, 0, 64));
            driver.GetDevice("K8X20", out value);
            Assert.Equal(-1, value);
            driver.GetDevice("X40", out value);
            Assert.Equal(0, value);
        }

        [Fact]
        public void DeviceTypesAreFoundOnlyOnAnOpenCpu()
        {
            // On the unconnected driver the device type list is empty; once connected, every
            // listed name must be present (Except leaves nothing).
            Assert.Empty(_driver.PseudoGetAllDeviceTypes());
            var types = Connected().PseudoGetAllDeviceTypes();
            Assert.Empty(new[] { "X", "Y", "M", "D", "W", "SM", "SB", "TS", "CN", "FD", "C" }.Except(types));
        }

        [Fact]
        public void CpuFamiliesAndDeviceClassesFollowMxComponent()
        {
            // Each predicate takes an MxCpuType and tests membership in one CPU family; the false
            // cases check that Q..CPU_A and FX types fall outside the Q and A families.
            Assert.True(DriverMX.QCpuQ_p(MxCpuType.Q26UDHCPU));
            Assert.False(DriverMX.QCpuQ_p(MxCpuType.Q02CPU_A));
            Assert.True(DriverMX.Q_Cpu_A_p(MxCpuType.Q06CPU_A));
            Assert.True(DriverMX.QnA_Cpu_p(MxCpuType.Q4ACPU));
            Assert.True(DriverMX.Fx_Cpu_p(MxCpuType.FX1NCPU));
            Assert.True(DriverMX.A_Cpu_p(MxCpuType.A173UHCPU));
            Assert.False(DriverMX.A_Cpu_p(MxCpuType.FX0CPU));

            Assert.True(_driver.BitDevice_p("X") && _driver.BitDevice_p("TS"));
            Assert.False(_driver.BitDevice_p("D") || _driver.BitDevice_p("W"));
            Assert.True(_driver.DecimalAddressing_p("M") && _driver.DecimalAddressing_p("D"));
            Assert.False(_driver.DecimalAddressing_p("X") || _driver.DecimalAddressing_p("SW"));
            Assert.True(_driver.SupportsRandomAccess_p("D") && _driver.SupportsRandomAccess_p("M"));
            Assert.False(_driver.SupportsRandomAccess_p("TS"));

            // X is hexadecimal on a Q CPU and octal on an FX CPU: byte 2 of X is X10 or X20.
            LsErrorCode writeErr, readErr;
            // Byte 2 is bit 16: X10 in hexadecimal on the Q06CPU, X20 in octal on the FX2NCPU,
            // where the value 2 sets bit 1, which is X21.
            RoundTrip(Connected(MxCpuType.Q06CPU), "X", 2, new byte[] { 1 }, out writeErr, out readErr);
            int value;
            _driver.GetDevice("X10", out value);
            Assert.Equal(1, value);
            RoundTrip(Connected(MxCpuType.FX2NCPU), "X", 2, new byte[] { 2 }, out writeErr, out readErr);
            _driver.GetDevice("X21", out value);
            Assert.Equal(1, value);
        }

        [Fact]
        public void VendorErrorStringsComeFromTheSupportControl()
        {
            string text;
            // The text for ActLLTClass.ErrorSize must contain "Size error"; an unknown code such
            // as 12345 gives VendorSpecificFailure.
            Assert.Equal(LsErrorCode.NoError, _driver.LsGetVendorSpecificErrorString(ActLLTClass.ErrorSize, out text));
            Assert.Contains("Size error", text);
            Assert.Equal(LsErrorCode.VendorSpecificFailure, _driver.LsGetVendorSpecificErrorString(12345, out text));
        }

        [Fact]
        public void PassThroughCallsReachTheCpuAndAFailureShowsItsText()
        {
            var driver = Connected();
            var block = new[] { 7, 8, 9 };
            // The block calls take the first element by ref or out and use it as the start of the
            // array, so the whole three-int array is written and read.
            Assert.Equal(0, driver.WriteDeviceBlock("D500", 3, ref block[0]));
            var read = new int[3];
            Assert.Equal(0, driver.ReadDeviceBlock("D500", 3, out read[0]));
            Assert.Equal(block, read);
            var words = new short[] { -2, 3 };
            Assert.Equal(0, driver.WriteDeviceBlock2("D600", 2, ref words[0]));
            var words2 = new short[2];
            // The random read follows the order of the device list, so D601 then D600 gives 3, -2.
            Assert.Equal(0, driver.ReadDeviceRandom2("D601\nD600", 2, out words2[0]));
            Assert.Equal(new short[] { 3, -2 }, words2);

            short year, month, day, dayOfWeek, hour, minute, second;
            Assert.Equal(0, driver.SetClockData(2030, 5, 6, 1, 7, 8, 9));
            Assert.Equal(0, driver.GetClockData(out year, out month, out day, out dayOfWeek, out hour, out minute, out second));
            // Day of week and second are left out of the comparison; only year, month, day, hour
            // and minute are checked.
            Assert.Equal(new short[] { 2030, 5, 6, 7, 8 }, new[] { year, month, day, hour, minute });

            var buffer = new short[] { 11, 12 };
            Assert.Equal(0, driver.WriteBuffer(0x20, 4, 2, ref buffer[0]));
            var buffer2 = new short[2];
            Assert.Equal(0, driver.ReadBuffer(0x20, 4, 2, out buffer2[0]));
            Assert.Equal(buffer, buffer2);

            int type, number, radix;
            string name;
            // SB1F parses as name SB, number 0x1f and radix 16.
            Assert.Equal(0, driver.CheckDeviceString("SB1F", 0, 1, out type, out name, out number, out radix));
            Assert.Equal(new object[] { "SB", 0x1f, 16 }, new object[] { name, number, radix });
            Assert.Equal(0, driver.SetCpuStatus(1));

            // With SHOW_ALL verbosity a failing call returns its code and also shows its text,
            // which User.Saw finds after Forget has cleared earlier messages.
            User.Forget();
            driver.Verbosity = MessageBoxVerbosity.SHOW_ALL;
            Assert.Equal(ActLLTClass.ErrorParameter, driver.SetCpuStatus(7));
            Assert.True(User.Saw("Parameter error"));
            Assert.NotEqual(0, driver.GetDevice("Q5", out number));
            Assert.True(User.Saw("Device error"));
        }

        [Fact]
        public void DeviceStatusReachesTheHandlerUntilFreed()
        {
            var driver = Connected();
            driver.SetDevice("D20", 5);
            var data = new[] { 5 };
            User.Forget();
            // The registration must bring a shown message containing OnDeviceStatusHandler.
            Assert.Equal(0, driver.QEntryDeviceStatus("D20", 1, 50, ref data[0]));
            Assert.True(User.Saw("OnDeviceStatusHandler"));

            Assert.Equal(0, driver.QFreeDeviceStatus());
            // The sleep lets any notification still in flight arrive before Forget, so the 300 ms
            // check that follows only sees notifications sent after the free.
            System.Threading.Thread.Sleep(200);
            User.Forget();
            Assert.False(User.Saw("OnDeviceStatusHandler", 300));
        }

        [Fact]
        public void MonitoredDeviceChangesReachTheCallbackUntilRemovedOrStopped()
        {
            var driver = Connected();
            var changes = new Changes();
            int handle, other, rejected;
            Assert.Equal(VSConstants.S_OK, driver.QAddMonitorSymbol("D10", out handle));
            // D11.2 is bit 2 of D11. A second add of D10 and the malformed "10D" are both rejected
            // with E_FAIL.
            Assert.Equal(VSConstants.S_OK, driver.QAddMonitorSymbol("D11.2", out other));
            Assert.Equal(VSConstants.E_FAIL, driver.QAddMonitorSymbol("D10", out rejected));
            Assert.Equal(VSConstants.E_FAIL, driver.QAddMonitorSymbol("10D", out rejected));
            string address;
            Assert.Equal(VSConstants.S_OK, driver.QGetAddressFromHandle(handle, out address));
            Assert.Equal("D10", address);

            changes.Start(driver);
            // Once started, the callback first reports the current value of D10, which is 0.
            Assert.True(changes.Arrived(handle, 0));
            driver.SetDevice("D10", 7);
            Assert.True(changes.Arrived(handle, 7));
            // 4 sets bit 2 of D11, so the bit symbol reports 1.
            driver.SetDevice("D11", 4);
            Assert.True(changes.Arrived(other, 1));

            // Once removed, the handle no longer resolves to an address, and a later write to D10
            // brings no report within 300 ms.
            Assert.Equal(VSConstants.S_OK, driver.QRemoveMonitorSymbol(handle));
            Assert.Equal(VSConstants.E_FAIL, driver.QGetAddressFromHandle(handle, out address));
            driver.SetDevice("D10", 8);
            Assert.False(changes.Arrived(handle, 8, 300));
            changes.Restart(driver, () => driver.SetDevice("D11", 0), other, 0);

            Assert.Equal(VSConstants.S_OK, driver.QStopMonitor());
            // The sleep and Clear drop any report still in flight, so the final check only sees a
            // change that comes after stopping.
            System.Threading.Thread.Sleep(300);
            changes.Clear();
            driver.SetDevice("D11", 4);
            Assert.False(changes.Arrived(other, 1, 300));
        }
    }
}
