// Stand-in for MX Component's ActLLT control (a COM component that cannot be had here): a
// simulated Mitsubishi CPU holding device memory in this process. Not the vendor's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ACTLLTLib
{
    public delegate void OnDeviceStatusEventHandler(string szDevice, int lData, int lReturnCode);

    public class ActLLTClass
    {
        /// <summary>
        /// Error codes of this stand-in; ActSupportClass gives their texts.
        /// </summary>
        public const int ErrorNotOpen = 0x01801001;
        public const int ErrorDevice = 0x01802001;
        public const int ErrorSize = 0x01802021;
        public const int ErrorParameter = 0x01802031;

        static readonly string[] BitDevices = "X Y M L F V B SM SB TS TC CS CC FX FY".Split(' ');
        static readonly string[] HexadecimalDevices = "X Y B W SB SW".Split(' ');

        /// <summary>
        /// Longest names first, so that "SB1" is SB and not S.
        /// </summary>
        static readonly string[] Devices = BitDevices.Concat("D W R SD SW ZR TN CN FD C".Split(' ')).OrderByDescending(n => n.Length).ToArray();

        static readonly Dictionary<int, string> CpuNames = ("Q00JCPU=30 Q00CPU=31 Q01CPU=32 Q02CPU=22 Q06CPU=23 Q12CPU=24 Q25CPU=25 Q12PHCPU=41 Q25PHCPU=42 Q02CPU_A=141 Q06CPU_A=142 " +
            "Q2ACPU=11 Q2AS1CPU=12 Q3ACPU=13 Q4ACPU=14 A0J2HCPU=102 A1FXCPU=103 A1SCPU=104 A1SHCPU=105 A1NCPU=106 A2CCPU=107 A2NCPU=108 A2SHCPU=109 A3NCPU=10A " +
            "A2ACPU=10C A3ACPU=10D A2UCPU=10E A2USHS1CPU=10F A3UCPU=110 A4UCPU=111 FX0CPU=201 FX0NCPU=202 FX1CPU=203 FX2CPU=204 FX2NCPU=205 FX1SCPU=206 FX1NCPU=207 " +
            "A171SHCPU=601 A172SHCPU=602 A273UHCPU=603 A173UHCPU=604 BOARD=401 Q26UDHCPU=74")
            .Split(' ').Select(p => p.Split('=')).ToDictionary(p => Convert.ToInt32(p[1], 16), p => p[0]);

        readonly object _lock = new object();
        readonly Dictionary<string, Dictionary<int, ushort>> _memory = new Dictionary<string, Dictionary<int, ushort>>();
        readonly Dictionary<long, short> _buffer = new Dictionary<long, short>();
        bool _open;
        int _cpuStatus;
        TimeSpan _clockOffset;
        Thread _statusThread;

        public event OnDeviceStatusEventHandler OnDeviceStatus;

        public virtual int ActCpuType { get; set; }
        public virtual int ActNetworkNumber { get; set; }
        public virtual int ActStationNumber { get; set; }
        public virtual int ActTimeOut { get; set; }

        /// <summary>
        /// Opens no line to any CPU and returns 0 every time, whatever ActCpuType,
        /// ActNetworkNumber, ActStationNumber and ActTimeOut hold. The real control opens a
        /// communication line and returns an error code when that fails.
        /// </summary>
        public virtual int Open()
        {
            _open = true;
            return 0;
        }

        public virtual int Close()
        {
            _statusThread = null;
            _open = false;
            return 0;
        }

        public virtual int GetCpuType(out string szCpuName, out int lplCpuCode)
        {
            szCpuName = null;
            lplCpuCode = ActCpuType;
            if (!_open)
                return ErrorNotOpen;
            return CpuNames.TryGetValue(ActCpuType, out szCpuName) ? 0 : ErrorParameter;
        }

        /// <summary>
        /// Parses "[Kn]device number": n (1 to 8) groups 4n bit devices; the number is in the
        /// device's radix, octal for X and Y on an FX CPU.
        /// </summary>
        int Parse(string szDevice, out string device, out int number, out int bits, out int radix)
        {
            device = null;
            number = 0;
            radix = 10;
            bits = 0;
            if (!_open)
                return ErrorNotOpen;
            var s = (szDevice ?? "").Trim().ToUpperInvariant();
            if (s.Length > 2 && s[0] == 'K' && s[1] >= '1' && s[1] <= '8')
            {
                bits = (s[1] - '0') * 4;
                s = s.Substring(2);
            }
            foreach (var name in Devices)
            {
                if (!s.StartsWith(name, StringComparison.Ordinal) || s.Length == name.Length)
                    continue;
                var isBit = BitDevices.Contains(name);
                if (bits > 0 && !isBit)
                    return ErrorDevice;
                radix = !HexadecimalDevices.Contains(name) ? 10 : (name == "X" || name == "Y") && (ActCpuType & 0xF00) == 0x200 ? 8 : 16;
                try
                {
                    number = Convert.ToInt32(s.Substring(name.Length), radix);
                }
                catch (Exception)
                {
                    continue;
                }
                if (number < 0)
                    return ErrorDevice;
                device = name;
                if (bits == 0 && isBit)
                    bits = 1;
                return 0;
            }
            return ErrorDevice;
        }

        Dictionary<int, ushort> Memory(string device)
        {
            Dictionary<int, ushort> memory;
            if (!_memory.TryGetValue(device, out memory))
                _memory[device] = memory = new Dictionary<int, ushort>();
            return memory;
        }

        int Read(string device, int number, int bits)
        {
            ushort value;
            var memory = Memory(device);
            if (bits == 0)
                return memory.TryGetValue(number, out value) ? value : 0;
            var result = 0;
            for (var i = 0; i < bits; ++i)
                if (memory.TryGetValue(number + i, out value) && value != 0)
                    result |= 1 << i;
            return result;
        }

        void Write(string device, int number, int bits, int data)
        {
            var memory = Memory(device);
            if (bits == 0)
                memory[number] = (ushort)data;
            for (var i = 0; i < bits; ++i)
                memory[number + i] = (ushort)((data >> i) & 1);
        }

        public virtual int GetDevice(string szDevice, out int lplData)
        {
            lplData = 0;
            lock (_lock)
            {
                string device;
                int number, bits, radix;
                var hr = Parse(szDevice, out device, out number, out bits, out radix);
                if (hr == 0)
                    lplData = Read(device, number, bits);
                return hr;
            }
        }

        public virtual int SetDevice(string szDevice, int lData)
        {
            lock (_lock)
            {
                string device;
                int number, bits, radix;
                var hr = Parse(szDevice, out device, out number, out bits, out radix);
                if (hr == 0)
                    Write(device, number, bits, lData);
                return hr;
            }
        }

        public virtual int GetDevice2(string szDevice, out short lpsData)
        {
            int data;
            var hr = GetDevice(szDevice, out data);
            lpsData = (short)data;
            return hr;
        }

        public virtual int SetDevice2(string szDevice, short sData)
        {
            return SetDevice(szDevice, (ushort)sData);
        }

        /// <summary>
        /// Runs one call per device of a newline-separated list, over the caller's array from the
        /// element passed by reference.
        /// </summary>
        unsafe int Random(string szDeviceList, int lSize, int* data, short* data2, bool write)
        {
            var devices = (szDeviceList ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lSize <= 0 || devices.Length < lSize)
                return _open ? ErrorSize : ErrorNotOpen;
            for (var i = 0; i < lSize; ++i)
            {
                int value = data != null ? data[i] : (ushort)data2[i];
                var hr = write ? SetDevice(devices[i], value) : GetDevice(devices[i], out value);
                if (hr != 0)
                    return hr;
                if (data != null)
                    data[i] = value;
                else
                    data2[i] = (short)value;
            }
            return 0;
        }

        public virtual unsafe int ReadDeviceRandom(string szDeviceList, int lSize, out int lplData)
        {
            lplData = 0;
            fixed (int* p = &lplData)
                return Random(szDeviceList, lSize, p, null, false);
        }

        public virtual unsafe int WriteDeviceRandom(string szDeviceList, int lSize, ref int lplData)
        {
            fixed (int* p = &lplData)
                return Random(szDeviceList, lSize, p, null, true);
        }

        public virtual unsafe int ReadDeviceRandom2(string szDeviceList, int lSize, out short lpsData)
        {
            lpsData = 0;
            fixed (short* p = &lpsData)
                return Random(szDeviceList, lSize, null, p, false);
        }

        public virtual unsafe int WriteDeviceRandom2(string szDeviceList, int lSize, ref short lpsData)
        {
            fixed (short* p = &lpsData)
                return Random(szDeviceList, lSize, null, p, true);
        }

        /// <summary>
        /// Consecutive devices from the first one: words for a word device, 16-bit groups for a
        /// bit device.
        /// </summary>
        unsafe int Block(string szDevice, int lSize, int* data, short* data2, bool write)
        {
            lock (_lock)
            {
                string device;
                int number, bits, radix;
                var hr = Parse(szDevice, out device, out number, out bits, out radix);
                if (hr != 0)
                    return hr;
                if (lSize <= 0)
                    return ErrorSize;
                var step = bits == 0 ? 0 : 16;
                for (var i = 0; i < lSize; ++i)
                {
                    var at = number + (step == 0 ? i : i * 16);
                    if (write)
                        Write(device, at, step, data != null ? data[i] : data2[i]);
                    else if (data != null)
                        data[i] = Read(device, at, step);
                    else
                        data2[i] = (short)Read(device, at, step);
                }
                return 0;
            }
        }

        public virtual unsafe int ReadDeviceBlock(string szDevice, int lSize, out int lplData)
        {
            lplData = 0;
            fixed (int* p = &lplData)
                return Block(szDevice, lSize, p, null, false);
        }

        public virtual unsafe int WriteDeviceBlock(string szDevice, int lSize, ref int lplData)
        {
            fixed (int* p = &lplData)
                return Block(szDevice, lSize, p, null, true);
        }

        public virtual unsafe int ReadDeviceBlock2(string szDevice, int lSize, out short lpsData)
        {
            lpsData = 0;
            fixed (short* p = &lpsData)
                return Block(szDevice, lSize, null, p, false);
        }

        public virtual unsafe int WriteDeviceBlock2(string szDevice, int lSize, ref short lpsData)
        {
            fixed (short* p = &lpsData)
                return Block(szDevice, lSize, null, p, true);
        }

        /// <summary>
        /// 0 is RUN, 1 STOP and 2 PAUSE.
        /// </summary>
        public virtual int SetCpuStatus(int lOperation)
        {
            if (!_open)
                return ErrorNotOpen;
            if (lOperation < 0 || lOperation > 2)
                return ErrorParameter;
            // This stub only stores the operation, and nothing in this class reads _cpuStatus. The
            // real control switches the CPU to RUN, STOP or PAUSE.
            _cpuStatus = lOperation;
            return 0;
        }

        public virtual int GetClockData(out short lpsYear, out short lpsMonth, out short lpsDay, out short lpsDayOfWeek, out short lpsHour, out short lpsMinute, out short lpsSecond)
        {
            // This stub takes the time from this machine's clock, shifted by the offset that
            // SetClockData stored, while the real control reads the CPU's clock. The outputs are
            // filled even when the result is ErrorNotOpen.
            var now = DateTime.Now + _clockOffset;
            lpsYear = (short)now.Year;
            lpsMonth = (short)now.Month;
            lpsDay = (short)now.Day;
            lpsDayOfWeek = (short)now.DayOfWeek;
            lpsHour = (short)now.Hour;
            lpsMinute = (short)now.Minute;
            lpsSecond = (short)now.Second;
            return _open ? 0 : ErrorNotOpen;
        }

        public virtual int SetClockData(short sYear, short sMonth, short sDay, short sDayOfWeek, short sHour, short sMinute, short sSecond)
        {
            if (!_open)
                return ErrorNotOpen;
            try
            {
                // This stub keeps only the difference from this machine's clock, so the returned
                // time keeps moving with the local clock. It ignores sDayOfWeek, and GetClockData
                // derives the weekday from the date instead.
                _clockOffset = new DateTime(sYear, sMonth, sDay, sHour, sMinute, sSecond) - DateTime.Now;
                return 0;
            }
            catch (ArgumentException)
            {
                return ErrorParameter;
            }
        }

        /// <summary>
        /// The buffer memory of the module at lStartIO, in 16-bit words.
        /// </summary>
        unsafe int Buffer(int lStartIO, int lAddress, int lSize, short* data, bool write)
        {
            if (!_open)
                return ErrorNotOpen;
            if (lSize <= 0 || lAddress < 0)
                return ErrorSize;
            lock (_lock)
            {
                for (var i = 0; i < lSize; ++i)
                {
                    var key = ((long)lStartIO << 32) + lAddress + i;
                    short value;
                    if (write)
                        _buffer[key] = data[i];
                    else
                        data[i] = _buffer.TryGetValue(key, out value) ? value : (short)0;
                }
            }
            return 0;
        }

        public virtual unsafe int ReadBuffer(int lStartIO, int lAddress, int lSize, out short lpsData)
        {
            lpsData = 0;
            fixed (short* p = &lpsData)
                return Buffer(lStartIO, lAddress, lSize, p, false);
        }

        public virtual unsafe int WriteBuffer(int lStartIO, int lAddress, int lSize, ref short lpsData)
        {
            fixed (short* p = &lpsData)
                return Buffer(lStartIO, lAddress, lSize, p, true);
        }

        /// <summary>
        /// Splits a device string into its device name, number and radix; the device type is the
        /// number of bits one device holds (1 for a bit, 16 for a word).
        /// </summary>
        public virtual int CheckDeviceString(string szDevice, int lCheckType, int lSize, out int lplDeviceType, out string lpszDeviceName, out int lplDeviceNumber, out int lplDeviceRadix)
        {
            int bits;
            lock (_lock)
            {
                var hr = Parse(szDevice, out lpszDeviceName, out lplDeviceNumber, out bits, out lplDeviceRadix);
                lplDeviceType = bits == 0 ? 16 : 1;
                if (hr == 0 && lSize <= 0)
                    return ErrorSize;
                return hr;
            }
        }

        /// <summary>
        /// Every lMonitorCycle milliseconds, raises OnDeviceStatus from a worker thread for each
        /// listed device that holds its registered value, until FreeDeviceStatus.
        /// </summary>
        public virtual unsafe int EntryDeviceStatus(string szDeviceList, int lSize, int lMonitorCycle, ref int lplData)
        {
            var devices = (szDeviceList ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (!_open)
                return ErrorNotOpen;
            if (lSize <= 0 || devices.Length < lSize || lMonitorCycle <= 0)
                return ErrorSize;
            var values = new int[lSize];
            fixed (int* p = &lplData)
            {
                for (var i = 0; i < lSize; ++i)
                {
                    int value;
                    var hr = GetDevice(devices[i], out value);
                    if (hr != 0)
                        return hr;
                    values[i] = p[i];
                }
            }
            FreeDeviceStatus();
            var thread = new Thread(() =>
            {
                while (_statusThread == Thread.CurrentThread)
                {
                    for (var i = 0; i < lSize; ++i)
                    {
                        int value;
                        var handler = OnDeviceStatus;
                        if (GetDevice(devices[i], out value) == 0 && value == values[i] && handler != null)
                            handler(devices[i], value, 0);
                    }
                    Thread.Sleep(lMonitorCycle);
                }
            });
            thread.IsBackground = true;
            _statusThread = thread;
            thread.Start();
            return 0;
        }

        public virtual int FreeDeviceStatus()
        {
            _statusThread = null;
            return _open ? 0 : ErrorNotOpen;
        }
    }
}
