/*
 * Drives a PLC through the base ActLLTClass COM control. It reads and writes devices by byte
 * offset and length for the LS interface, and it fills device ranges with a value. The
 * constructor's sets class each device type as bit-range, other bit, decimal-numbered or
 * random-accessible. GetDeviceName then builds a device string whose radix also depends on the CPU
 * family in ActCpuType. LsReadDevice and LsWriteDevice size a request from those sets and name the
 * devices with GetAddresses. They then make one random call or one call per device, and convert
 * between int arrays and the caller's unmanaged buffer.
 */
namespace TORNERIA.MX {
    using System.Collections.Generic;
    using TORNERIA.Base;
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using global::Base.Utility;
    using System.Text;
    using Microsoft.VisualStudio;
    using DeviceAddress = System.Int32;
    using CmdRes = System.Int32;
    using ACTLLTLib;
    using ACTSUPPORTLib;

    [ProgId("TORNERIA.MX")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("B0F46FD1-2823-434E-8D3A-23EC1EC8A6F0")]
    public partial class DriverMX : ActLLTClass, ILsDriverMX, IDriverMX, IBaseDriver, IDisposable
    {
        /// <summary>
        /// Each value is the radix that GetDeviceName passes to Convert.ToString, so the members
        /// must stay 8, 10 or 16.
        /// </summary>
        enum MxDeviceNumberingType
        {
            Octal = 8,
            Decimal = 10,
            Hexadecimal = 16,
        };
        /// <summary>
        /// Bit devices handled in 8-bit groups: GetAddresses names them with a K2 prefix and an
        /// 8-bit step, and the LS calls use one entry per byte.
        /// </summary>
        HashSet<string> _setBitwiseRangeAddress;
        /// <summary>
        /// A type listed here is always numbered in decimal. Any type not listed is hexadecimal,
        /// except X and Y on an FX CPU, which are octal.
        /// </summary>
        HashSet<string> _setDecimalAddressing;
        /// <summary>
        /// Bit devices outside the range set: the LS calls move them one bit per int and pack eight
        /// bits per byte.
        /// </summary>
        HashSet<string> _setAdditionalBitDevice;
        /// <summary>
        /// LsReadDevice and LsWriteDevice handle these types with one random read or write and go
        /// device by device for the rest.
        /// </summary>
        HashSet<string> _setRandomAccessibleDevice;
        /// <summary>
        /// The set of types that PseudoGetAllDeviceTypes probes.
        /// </summary>
        HashSet<string> _setAllDevice;

        /// <summary>
        /// Maps between handle and Symbol
        /// </summary>
        SymbolMap SymbolMap;

        /// <summary>
        /// Devices as MX Component names them: X, Y, B, W, SB and SW are numbered in hexadecimal,
        /// the rest in decimal.
        /// </summary>
        public DriverMX()
        {
            SymbolMap = new SymbolMap();
            mutex = new object();
            m_ActSupport = new ActSupportClass();
            _setBitwiseRangeAddress = new HashSet<string> { "X", "Y", "M", "L", "F", "V", "B", "SM", "SB" };
            _setAdditionalBitDevice = new HashSet<string> { "TS", "TC", "CS", "CC", "FX", "FY" };
            _setDecimalAddressing = new HashSet<string> { "M", "L", "F", "V", "SM", "D", "R", "SD", "ZR", "TS", "TC", "TN", "CS", "CC", "CN", "C", "FX", "FY", "FD" };
            // Built as a copy of the bit-range set, so it must come after that set is created, and
            // the full set in turn copies this one.
            _setRandomAccessibleDevice = new HashSet<string>(_setBitwiseRangeAddress) { "D", "W", "R", "SD", "SW", "ZR", "TN", "CN" };
            _setAllDevice = new HashSet<string>(_setRandomAccessibleDevice) { "C", "FD" };
            _setAllDevice.UnionWith(_setAdditionalBitDevice);
            // Subscribes the static handler, which shows a message box for every device-status
            // event the base control raises.
            OnDeviceStatus += OnDeviceStatusHandler;
        }

        /// <summary>
        /// Shows a radio-button dialog over MxCpuType with Undefined removed and Q25CPU
        /// preselected. A non-null result is cast to the chosen CPU and gives S_OK. A null result
        /// gives E_FAIL and leaves cpuType at Q25CPU.
        /// </summary>
        public int QDialogGetCpuType(out MxCpuType cpuType)
        {
            cpuType = MxCpuType.Q25CPU;
            var fm = new FormRadioSelector(typeof(MxCpuType), "Select CPU type.");
            fm.RemoveRadioButton(MxCpuType.Undefined);
            fm.SelectRadioButton(cpuType);
            var cpuType_result = fm.DoModalGetResult();
            if (cpuType_result != null)
            {
                cpuType = (MxCpuType)cpuType_result;
                return VSConstants.S_OK;
            }
            return VSConstants.E_FAIL;
        }

        #region CPU type
        /// <summary>
        /// Each family set backs a static predicate for a given type and an instance overload that
        /// tests the current ActCpuType, which QConnect sets before opening.
        /// </summary>
        static HashSet<MxCpuType> _setQnACpu = new HashSet<MxCpuType>()
        {
            MxCpuType.Q2ACPU,
            MxCpuType.Q2AS1CPU,
            MxCpuType.Q3ACPU,
            MxCpuType.Q4ACPU,
        };
        public static bool QnA_Cpu_p(MxCpuType eCpuType)
        {
            return _setQnACpu.Contains(eCpuType);
        }
        public bool QnA_Cpu_p()
        {
            return QnA_Cpu_p((MxCpuType)ActCpuType);
        }
        static HashSet<MxCpuType> _setQCpuQ = new HashSet<MxCpuType>()
        {
            MxCpuType.Q00JCPU,
            MxCpuType.Q00CPU,
            MxCpuType.Q01CPU,
            MxCpuType.Q02CPU,
            MxCpuType.Q06CPU,
            MxCpuType.Q12CPU,
            MxCpuType.Q25CPU,
            MxCpuType.Q12PHCPU,
            MxCpuType.Q25PHCPU,
            MxCpuType.Q26UDHCPU,
        };
        public static bool QCpuQ_p(MxCpuType eCpuType)
        {
            return _setQCpuQ.Contains(eCpuType);
         }
        public bool QCpuQ_p()
        {
            return QCpuQ_p((MxCpuType)ActCpuType);
        }
        static HashSet<MxCpuType> _setQCpuA = new HashSet<MxCpuType>()
        {
            MxCpuType.Q02CPU_A,
            MxCpuType.Q06CPU_A,
        };
        public static bool Q_Cpu_A_p(MxCpuType eCpuType)
        {
            return _setQCpuA.Contains(eCpuType);
        }
        public bool Q_Cpu_A_p()
        {
            return Q_Cpu_A_p((MxCpuType)ActCpuType);
        }

        static HashSet<MxCpuType> _setFxCpus = new HashSet<MxCpuType>()
        {
            MxCpuType.FX0CPU,
            MxCpuType.FX0NCPU,
            MxCpuType.FX1CPU,
            MxCpuType.FX2CPU,
            MxCpuType.FX2NCPU,
            MxCpuType.FX1SCPU,
            MxCpuType.FX1NCPU
        };
        public static bool Fx_Cpu_p(MxCpuType eCpuType)
        {
            return _setFxCpus.Contains(eCpuType);
        }
        public bool Fx_Cpu_p()
        {
            return Fx_Cpu_p((MxCpuType)ActCpuType);
        }

        static HashSet<MxCpuType> _setACpus = new HashSet<MxCpuType>()
        {
            MxCpuType.A0J2HCPU,
            MxCpuType.A1FXCPU,
            MxCpuType.A1SCPU,
            MxCpuType.A1SHCPU,
            MxCpuType.A1NCPU,
            MxCpuType.A2CCPU,
            MxCpuType.A2NCPU,
            MxCpuType.A2SHCPU,
            MxCpuType.A3NCPU,
            MxCpuType.A2ACPU,
            MxCpuType.A3ACPU,
            MxCpuType.A2UCPU,
            MxCpuType.A2USHS1CPU,
            MxCpuType.A3UCPU,
            MxCpuType.A4UCPU,
            MxCpuType.A171SHCPU,
            MxCpuType.A172SHCPU,
            MxCpuType.A273UHCPU,
            MxCpuType.A173UHCPU,
        };
        public static bool A_Cpu_p(MxCpuType eCpuType)
        {
            return _setACpus.Contains(eCpuType);
        }
        public bool A_Cpu_p()
        {
            return A_Cpu_p((MxCpuType)ActCpuType);
        }
        #endregion

        /// <summary>
        /// Returns the K prefix for a bit-range group. The code pairs K2 with 8-bit steps, K4 with
        /// 16 and K8 with 32, so each K digit stands for four bits. Any other length gives null.
        /// </summary>
        string GetBitwiseRange(LsBufferLengthConstants eType)
        {
            if (eType == LsBufferLengthConstants.Word)
                return "K2";
            if (eType == LsBufferLengthConstants.Dword)
                return "K4";
            if (eType == LsBufferLengthConstants.Qword)
                return "K8";
            return null;
        }

        bool BitwiseRangeAddressableDevice_p(string deviceType)
        {
            return _setBitwiseRangeAddress.Contains(deviceType);
        }
        public bool DecimalAddressing_p(string deviceType)
        {
            return _setDecimalAddressing.Contains(deviceType);
        }
        /// <summary>
        /// True for both bit groups; the LS calls use it to turn a byte offset into a bit number.
        /// </summary>
        public bool BitDevice_p(string deviceType)
        {
            return BitwiseRangeAddressableDevice_p(deviceType) || _setAdditionalBitDevice.Contains(deviceType);
        }
        
        public bool SupportsRandomAccess_p(string deviceType)
        {
            return _setRandomAccessibleDevice.Contains(deviceType);
        }
        /// <summary>
        /// Decimal membership is tested first, so a type in the decimal set is never octal. On an
        /// FX CPU, X with number 10 becomes X12. On a Q CPU, X with 26 becomes X1A. D with 26 stays
        /// D26 on any CPU.
        /// </summary>
        MxDeviceNumberingType GetDeviceNumberingType(string deviceType)
        {
            if (DecimalAddressing_p(deviceType))
                return MxDeviceNumberingType.Decimal;
            if (Fx_Cpu_p((MxCpuType)ActCpuType))
            {
                if (deviceType == "X" || deviceType == "Y")
                    return MxDeviceNumberingType.Octal;
            }
            return MxDeviceNumberingType.Hexadecimal;
        }
        string GetDeviceName (string deviceType, DeviceAddress number)
        {
            var dnt = GetDeviceNumberingType(deviceType);
            // Convert.ToString accepts only radix 2, 8, 10 or 16, which the enum values meet.
            var numberS = Convert.ToString(number, (int)dnt);
            return deviceType + numberS ;
        }

        /// <summary>
        /// Probes a type by reading its device 0, which is spelled the same in every radix, and
        /// reports true only on S_OK. Verbosity is held at SHOW_NOTHING for the read so a failed
        /// probe shows no message box. It is restored on both the return path and the exception
        /// path.
        /// </summary>
        public bool PseudoCheckDeviceExistence(string deviceType)
        {
            var savedVerbosity = this.Verbosity;
            Verbosity = MessageBoxVerbosity.SHOW_NOTHING;
            try
            {
                int data;
                var hr = GetDevice(deviceType + "0", out data);
                Verbosity = savedVerbosity;
                return hr == VSConstants.S_OK;
            }
            catch (Exception)
            {
                Verbosity = savedVerbosity;
                return false;
            }
        }
        /// <summary>
        /// Lazy: each enumeration repeats one probe read per type, in the set's enumeration order,
        /// and yields only the types whose probe succeeds.
        /// </summary>
        public IEnumerable<string> PseudoGetAllDeviceTypes()
        {
            foreach (var deviceType in _setAllDevice)
            {
                if (!PseudoCheckDeviceExistence(deviceType))
                    continue;
                yield return deviceType;
            }
        }
        /// <summary>
        /// FillBitRangeDevice(int nFillValue, "K8"+"X0"), (int nFillValue, "X0", 0, 1)
        /// </summary>
        protected int FillBitRangeDevice(int nFillValue, string deviceType, DeviceAddress start, DeviceAddress end)
        {
            // Each index i is a 32-bit block written as one K8 group starting at bit i*32. For X
            // from 0 to 2 on a Q CPU this writes K8X0 and K8X20. The first nonzero result stops
            // the loop and is returned. A start at or past end writes nothing and returns 0.
            for (var i = start ; i < end; ++i)
            {
                var name = "K8" + GetDeviceName(deviceType, i * 32);
                var hr = SetDevice(name, nFillValue);
                if (hr != 0)
                    return hr;
            }
            return 0;
        }

        /// <summary>
        /// FillBitRangeDevice(ushort nFillValue, "K4"+"X0"), ((ushort nFillValue, "X0", 0, 1)
        /// </summary>
        protected int FillBitRangeDevice(ushort nFillValue, string deviceType, DeviceAddress start, DeviceAddress end)
        {
            // Works like the int overload but with 16-bit blocks: index 1 of M names K4M16, and
            // index 1 of X on a Q CPU names K4X10.
            for (var i = start ; i < end; ++i)
            {
                var name = "K4" + GetDeviceName(deviceType, i * 16);

                var hr = SetDevice(name, nFillValue);
                if (hr != 0)
                    return hr;
            }
            return 0;

        }
        protected int FillBitRangeDevice(bool bFill, string deviceType, DeviceAddress start, DeviceAddress end)
        {
            // -1 has all 32 bits set, so true sets every bit of each K8 block and false clears
            // every bit.
            return FillBitRangeDevice(bFill ? -1 : 0, deviceType, start, end);
        }
        /// <summary>
        /// Writes one device per index with no K prefix, for example D0 to D11 for start 0 and end
        /// 12, and stops at the first nonzero result.
        /// </summary>
        protected int FillWordDevice(ushort nFillValue, string deviceType, DeviceAddress start, DeviceAddress end)
        {
            for (int i = start; i < end; ++i)
            {
                var name = GetDeviceName(deviceType, i);

                var hr = SetDevice(name, nFillValue);
                if (hr != 0)
                    return hr;
            }
            return 0;

        }
        /// <summary>
        /// end counts bits and becomes a count of 32-bit blocks, while start goes through unchanged
        /// as a block index. The default 8192 gives 256 blocks, X0 to X1FFF on a Q CPU.
        /// </summary>
        public int FillX(bool bFill, DeviceAddress start = 0, DeviceAddress end = 8192)
        {
            var end32 = (end / 32);
            return FillBitRangeDevice(bFill, "X", start, end32);
        }
        /// <summary>
        /// The default 2048 bits gives 64 blocks of 32 bits, SB0 to SB7FF.
        /// </summary>
        public int FillSB(bool bFill, DeviceAddress start = 0, DeviceAddress end = 2048)
        {
            var end32 = (end / 32);
            return FillBitRangeDevice(bFill, "SB", start, end32);
        }
        /// <summary>
        /// Writes 1 or 0 to each device from deviceTypeNoNumber0 up to end minus one, then reads it
        /// back into a local. Numbers use decimal digits whatever the type's radix. It returns 0
        /// whatever the individual calls return.
        /// </summary>
        public int FillCX(string deviceTypeNoNumber, bool bFill, DeviceAddress end = 80)
        {
            var offvalue = bFill ? 1 : 0;
            int value;
            for (int i = 0; i < end; ++i)
            {
                var name = deviceTypeNoNumber + i.ToString();
                SetDevice(name, offvalue);
                GetDevice(name, out value);
            }
            return 0;
        }
        /// <summary>
        /// Writes nFill to C0 through C15 by default, reading each one back the same way, and
        /// returns 0 whatever the calls return.
        /// </summary>
        public int FillC(int nFill, DeviceAddress end = 16)
        {
            int value;
            for (int i = 0; i < end; ++i)
            {
                var name = "C" + i.ToString();
                SetDevice(name, nFill);
                GetDevice(name, out value);
            }
            return 0;
        }

        /// <summary>
        /// start and end are 32-bit block indices here, not bit numbers: the default 256 blocks
        /// cover L0 to L8191.
        /// </summary>
        public int FillL(int nFill, DeviceAddress start = 0, DeviceAddress end = 256)
        {
            return FillBitRangeDevice(nFill, "L", start, end);
        }

        /// <summary>
        /// 64 blocks of 32 bits cover F0 to F2047.
        /// </summary>
        public int FillF(int nFill, DeviceAddress start = 0, DeviceAddress end = 64)
        {
            return FillBitRangeDevice(nFill, "F", start, end);
        }
        /// <summary>
        /// Covers the same span as FillF: V0 to V2047.
        /// </summary>
        public int FillV(int nFill, DeviceAddress start = 0, DeviceAddress end = 64)
        {
            return FillBitRangeDevice(nFill, "V", start, end);
        }

        /// <summary>
        /// 32 blocks reach B0 to B3FF, since B is numbered in hexadecimal.
        /// </summary>
        public int FillB(int nFill, DeviceAddress start = 0, DeviceAddress end = 32)
        {
            return FillBitRangeDevice(nFill, "B", start, end);
        }

        /// <summary>
        /// Word by word, D0 to D12015 by default.
        /// </summary>
        public int FillD(ushort nFill, DeviceAddress start = 0, DeviceAddress end = 12016)
        {
            return FillWordDevice(nFill, "D", start, end);
        }
        /// <summary>
        /// W is hexadecimal, so the default covers W0 to W1FFF.
        /// </summary>
        public int FillW(ushort nFill, DeviceAddress start = 0, DeviceAddress end = 8192)
        {
            return FillWordDevice(nFill, "W", start, end);
        }

        /// <summary>
        /// Goes through the ushort overload, so each index is a 16-bit K4 block: index 1 names
        /// K4SM16.
        /// </summary>
        public int FillSM(ushort nFill, DeviceAddress start = 0, DeviceAddress end = 8192)
        {
            return FillBitRangeDevice(nFill, "SM", start, end);
        }
        /// <summary>
        /// Writes FX0 to FX15, one device per index.
        /// </summary>
        public int FillFX(ushort nFill, DeviceAddress start = 0, DeviceAddress end = 16)
        {
            return FillWordDevice(nFill, "FX", start, end);
        }
        /// <summary>
        /// Writes FD0 to FD4, one device per index.
        /// </summary>
        public int FillFD(ushort nFill, DeviceAddress start = 0, DeviceAddress end = 5)
        {
            return FillWordDevice(nFill, "FD", start, end);
        }
        /// <summary>
        /// Blocks 0 to 127 of 32 bits each cover M0 to M4095.
        /// </summary>
        public int FillM(bool bFill)
        {
            return FillBitRangeDevice(bFill, "M", 0, 128);
        }

        #region LlAccess
        /// <summary>
        /// Reads byteLength bytes starting at byteIndex into the buffer at hBuffer. hr receives the
        /// last vendor call's code and nErrCode the mapped outcome.
        /// </summary>
        public void LsReadDevice(ref int hr, ref LsErrorCode nErrCode, string addressT, DeviceAddress byteIndex, int byteLength, System.IntPtr hBuffer)
        {
            nErrCode = LsErrorCode.NoError;
            hr = VSConstants.E_FAIL;
            System.Diagnostics.Trace.WriteLine(string.Format("LsReadDevice({0}, {1}, {2})", addressT, byteIndex, byteLength));
            var bBitDevice = BitDevice_p(addressT);
            var bBitwiseRange = BitwiseRangeAddressableDevice_p(addressT);
            var bSpecialReg = addressT == "W";

            // Word devices need whole words: an odd length returns WrongOffsetLength with hr still
            // E_FAIL and nothing read.
            if (!bBitDevice && byteLength % 2 != 0)
            {
                nErrCode = LsErrorCode.WrongOffsetLength;
                return;
            }
            // For bit devices the byte offset becomes a bit number, so byte 2 is bit 16. For word
            // devices byteIndex is used unchanged as the first word number.
            var deviceIndex = byteIndex;
            if (bBitDevice)
                deviceIndex *= 8;

            // One entry per two bytes for words, one K2 group per byte for bit-range devices, one
            // bit per entry for other bit devices. M at byte 2 with length 3 gives K2M16, K2M24,
            // K2M32; D at 4 with length 4 gives D4, D5.
            var deviceLength = byteLength / 2;
            if (bBitwiseRange)
                deviceLength = byteLength ;
            else if (bBitDevice)
                deviceLength = byteLength * 8;

            var nData = new int[deviceLength];
            if (SupportsRandomAccess_p(addressT))
            {
                System.Diagnostics.Trace.WriteLine("SupportsRandomAccess_p");
                var addresses = GetAddresses(addressT, deviceIndex, deviceLength);
                // The array is passed through its first element, and the call fills deviceLength
                // ints from there.
                hr = ReadDeviceRandom(addresses, deviceLength, out nData[0]);
                if (hr != 0)
                {
                    nErrCode = LsErrorCode.VendorSpecificFailure;
                    return;
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("SupportsRandomAccess_p is not");
                
                // Reads device by device. The first failure ends the read with
                // VendorSpecificFailure and leaves the buffer untouched.
                for (int i = 0; i < deviceLength; ++i)
                {
                    var address = GetAddresses(addressT, deviceIndex+i, 1);

                    hr = GetDevice(address, out nData[i]);
                    if (hr != 0)
                    {
                        nErrCode = LsErrorCode.VendorSpecificFailure;
                        return;
                    }
                }
            }

            //----------Buffer Filling
            if (bSpecialReg)
            {
                // W takes the word path. Bit-range entries become one byte each, other bit devices
                // are packed eight bits per byte, and everything else is written as little-endian
                // words.
                FillWordBuffer(hBuffer, nData);
            }
            else if (bBitwiseRange)
            {
                FillByteBuffer(hBuffer, nData);
            }
            else if (bBitDevice)
            {
                FillBitBuffer(hBuffer, nData);
            }
            else
            {
                FillWordBuffer(hBuffer, nData);
            }
            System.Diagnostics.Trace.WriteLine(string.Format("--- End of LsReadDevice({0}, {1}, {2})", addressT, byteIndex, byteLength));
        }

        
        /// <summary>
        /// Mirrors LsReadDevice: it sizes the request the same way, turns the bytes at hBuffer into
        /// one int per device, and then writes them.
        /// </summary>
        public void LsWriteDevice(ref int hr, string addressT, DeviceAddress byteIndex, int byteLength, IntPtr hBuffer, ref LsErrorCode nErrCode)
        {
            nErrCode = LsErrorCode.NoError;
            hr = VSConstants.E_FAIL;

            System.Diagnostics.Trace.WriteLine(string.Format("LsWriteDevice({0}, {1}, {2})", addressT, byteIndex, byteLength));
            var bBitDevice = BitDevice_p(addressT);

            if (!bBitDevice && byteLength % 2 != 0)
            {
                // An odd-length request shows the message for a fixed code when verbosity allows.
                // It then returns WrongOffsetLength with hr still E_FAIL and nothing written.
                ShowMessageOnDemand(0x01802021);
                System.Diagnostics.Trace.WriteLine(string.Format("--- End of LsWriteDevice({0}, {1}, {2})", addressT, byteIndex, byteLength));
                nErrCode = LsErrorCode.WrongOffsetLength;
                return;
            }
            var deviceIndex = byteIndex;
            if (bBitDevice)
                deviceIndex *= 8;

            var bBitwiseRangeAddressable = BitwiseRangeAddressableDevice_p(addressT);

            var deviceLength = byteLength / 2;
            if (bBitwiseRangeAddressable)
                deviceLength = byteLength ;
            else if (bBitDevice)
                deviceLength = byteLength * 8;

            var nData = new int[deviceLength];
            //--------------------
            var nData8 = ByteArrayUtil.ToBytes(hBuffer, byteLength);
            // Bit-range devices take one byte per entry. Other bit devices spread each byte over
            // eight entries, lowest bit first, so byte 0x05 gives 1,0,1,0,0,0,0,0. Word devices
            // take 16-bit values built from byte pairs.
            if (bBitwiseRangeAddressable)
            {
                for (var i = 0; i < nData8.Length; ++i)
                    nData[i] = nData8[i];
            }
            else if (bBitDevice)
            {
                for (var i = 0; i < nData8.Length; ++i)
                    for (int j = 0; j < 8; ++j)
                        nData[i * 8 + j] = ((nData8[i] & (1 << j)) != 0) ? 1 : 0;
            }
            else
            {
                ushort[] nData16 = ByteArrayUtil.ToUint16s(nData8);
                for (int i = 0; i < nData16.Length; ++i)
                {
                    nData[i] = nData16[i];
                }
            }
            if (SupportsRandomAccess_p(addressT))
            {
                var addresses = GetAddresses(addressT, deviceIndex, deviceLength);
                // Uses the same first-element passing as the random read.
                hr = WriteDeviceRandom(addresses, deviceLength, ref nData[0]);
            }
            else
            {
                // Stops at the first failure, and the devices before it stay written.
                for (int i = 0; i < deviceLength; ++i)
                {
                    var address = GetAddresses(addressT, deviceIndex+i, 1);
                    hr = SetDevice(address, nData[i]);
                    if (hr != 0)
                    {
                        nErrCode = LsErrorCode.VendorSpecificFailure;
                        break;
                    }
                }
            }
            // hr holds the random write's code or the last per-device code, and any nonzero value
            // ends as VendorSpecificFailure below.
            ShowMessageOnDemand(hr);
            System.Diagnostics.Trace.WriteLine(string.Format("--- End of LsWriteDevice({0}, {1}, {2})", addressT, byteIndex, byteLength));
            if (hr != 0)
            {
                nErrCode = LsErrorCode.VendorSpecificFailure;
            }
        }

        /// <summary>
        /// Keeps only the low 16 bits of the value read and leaves the byte order to
        /// ByteArrayUtil.ToBytes.
        /// </summary>
        public IEnumerable<byte> ReadWordDevice(string address)
        {
            int value;
            // On a failed read nothing is given back.
            if (GetDevice(address, out value) != 0)
                return new byte[0];
            return ByteArrayUtil.ToBytes((ushort)value);
        }

        /// <summary>
        /// The SetDevice result is not returned, so a failure shows only through
        /// ShowMessageOnDemand.
        /// </summary>
        public void WriteWordDevice(string address, ushort value)
        {
            SetDevice(address, value);
        }

        /// <summary>
        /// ByteArrayUtil.ToUint16 combines the bytes before a single SetDevice call.
        /// </summary>
        public void WriteWordDevice(string address, byte[] bytes)
        {
            SetDevice(address, ByteArrayUtil.ToUint16(bytes));
        }

        /// <summary>
        /// Lazy iterator: the random read runs only when the sequence is enumerated, and again on
        /// each enumeration. A failed read ends the sequence empty. Otherwise the low 16 bits of
        /// each value become bytes, in address order.
        /// </summary>
        public IEnumerable<byte> ReadWordDevices(string addresses, int count)
        {
            var values = new int[count];
            if (ReadDeviceRandom(addresses, count, out values[0]) != 0)
                yield break;
            foreach (var value in values)
            {
                foreach (var b in ByteArrayUtil.ToBytes((ushort)value))
                    yield return b;
            }
        }

        /// <summary>
        /// Widens each value to int for one random write. As with WriteWordDevice, the result code
        /// is not returned.
        /// </summary>
        public void WriteWordDevices(string addresses, ushort[] values)
        {
            var count = values.Length;
            var data = new int[count];
            for (int i = 0; i < count; ++i)
                data[i] = values[i];
            WriteDeviceRandom(addresses, count, ref data[0]);
        }

        public void WriteWordDevices(string addresses, byte[] bytes)
        {
            // An odd trailing byte is dropped: five bytes give two words.
            var count = bytes.Length / 2;
            var data = new int[count];
            // The byte pairs are read little-endian (first byte is low), as FillWordBuffer writes
            // them. For example, bytes 0x34,0x12 become 0x1234.
            for (int i = 0; i < count; ++i)
                data[i] = bytes[i * 2] + (bytes[i * 2 + 1] << 8);
            WriteDeviceRandom(addresses, count, ref data[0]);
        }

        /// <summary>
        /// Copies byteLength bytes from unmanaged memory and writes them as words.
        /// </summary>
        public void WriteWordDevices(string addresses, IntPtr hByte, uint byteLength)
        {
            WriteWordDevices(addresses, ByteArrayUtil.ToBytes(hByte, (int)byteLength));
        }

        /// <summary>
        /// Builds the newline-separated device list that the random calls take. Bit-range devices
        /// step 8 per entry and get a K2 prefix; others step 1. On a Q CPU, X from 16 with count 2
        /// gives K2X10 and K2X18. D from 100 with count 3 gives D100, D101, D102. A count of 0
        /// gives an empty string.
        /// </summary>
        string GetAddresses(string deviceType,  DeviceAddress nStart, int count)
        {
            var bitwiseRange = BitwiseRangeAddressableDevice_p(deviceType);
            var addresses = new StringBuilder();
            for (var i = 0; i < count; ++i)
            {
                if (i > 0)
                    addresses.Append("\n");
                var address = nStart + (bitwiseRange ? i * 8 : i);
                var name = GetDeviceName(deviceType, address);
                if (bitwiseRange)
                    name = GetBitwiseRange(LsBufferLengthConstants.Word)+name;
                addresses.Append(name);
            }
            return addresses.ToString();
        }

        /// <summary>
        /// Packs eight entries per byte, with entry j of each group in bit j, and drops entries
        /// past the last full group of eight. Each entry is shifted and ORed in, so entries must be
        /// 0 or 1.
        /// </summary>
        static void FillBitBuffer(IntPtr hBuffer, int[] datum)
        {
            var len = datum.Length / 8;
            var byteBuffer = new byte[len];
            for (var i = 0; i < len; ++i)
            {
                byteBuffer[i] = 0;
                for (var j = 0; j < 8; ++j)
                {
                    byteBuffer[i] |= (byte)(datum[i * 8 + j] << j);
                }
            }
            ByteArrayUtil.FillBytePtrBuffer(hBuffer, byteBuffer);
        }

        /// <summary>
        /// Keeps the low byte of each entry, giving one output byte per K2 group.
        /// </summary>
        static void FillByteBuffer(IntPtr hBuffer, int[] datum)
        {
            var byteBuffer = new byte[datum.Length];
            for (int i = 0; i < datum.Length; ++i)
                byteBuffer[i] = (byte)datum[i];
            ByteArrayUtil.FillBytePtrBuffer(hBuffer, byteBuffer);
        }

        /// <summary>
        /// Two bytes per entry, low byte first: 0xABCD becomes 0xCD, 0xAB. Bits above 16 are
        /// dropped.
        /// </summary>
        static void FillWordBuffer(IntPtr hBuffer, int[] datum)
        {
            var byteBuffer = new byte[datum.Length * 2];
            for (int i = 0; i < datum.Length; ++i)
            {
                byteBuffer[i * 2] = (byte)(datum[i] & 0xff);
                byteBuffer[i * 2 + 1] = (byte)((datum[i] & 0xff00) >> 8);
            }
            ByteArrayUtil.FillBytePtrBuffer(hBuffer, byteBuffer);
        }
        #endregion
        #region IBaseDriver
        #region LS Only
        /// <summary>
        /// Maps the dialog's HRESULT to an LsErrorCode, while hr keeps the raw value.
        /// </summary>
        public LsErrorCode LsDialogGetCpuType(ref int hr, out MxCpuType cpuType)
        {
            hr = QDialogGetCpuType(out cpuType);
            if (!ErrorHandler.Succeeded(hr))
            {
                return LsErrorCode.VendorSpecificFailure;
            }
            return LsErrorCode.NoError;
        }

        /// <summary>
        /// The error text comes from the support object created in the constructor. If it cannot be
        /// fetched, the result is VendorSpecificFailure.
        /// </summary>
        public LsErrorCode LsGetVendorSpecificErrorString(int errorCode, out string errorString)
        {
            int hr = QGetErrorString(errorCode, out errorString);
            if (!ErrorHandler.Succeeded(hr))
            {
                return LsErrorCode.VendorSpecificFailure;
            }
            return LsErrorCode.NoError;
        }
        #endregion
        #endregion
    }
}
