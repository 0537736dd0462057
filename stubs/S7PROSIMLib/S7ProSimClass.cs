// Stand-in for Siemens' S7ProSim COM component and the S7-PLCSIM process behind it (neither can be
// had here): a simulated S7 CPU in this process. Not the vendor's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace S7PROSIMLib
{
    public enum PointDataTypeConstants
    {
        S7EMU_PTDT_BOOL,
        S7EMU_PTDT_BYTE,
    }

    public enum ImageDataTypeConstants
    {
        S7EMU_IMGDT_BYTE,
    }

    public enum ScanModeConstants
    {
        S7EMU_SCANMODE_SINGLE,
        S7EMU_SCANMODE_CONTINUOUS,
        S7EMU_SCANMODE_SETSCANTIME,
    }

    public enum PauseStateConstants
    {
        S7EMU_RUNNING,
        S7EMU_PAUSED,
    }

    public enum RestartSwitchPositionConstants
    {
        S7EMU_WARM,
        S7EMU_HOT,
        S7EMU_COLD,
    }

    public delegate void ConnectionErrorEventHandler(string ControlEngine, int Error);
    public delegate void PLCSimStateChangedEventHandler(string NewState);
    public delegate void ScanModeChangedEventHandler(string NewState);
    public delegate void ScanFinishedEventHandler(object ScanInfo);

    /// <summary>
    /// Input image, output image and flags of ImageSize bytes, and data blocks that exist once
    /// written. Its program: each scan in RUN or RUN_P copies the input image to the output image.
    /// A failing call raises ConnectionError inside that call.
    /// </summary>
    public class S7ProSimClass
    {
        public const int ImageSize = 1024;
        const int E_FAIL = unchecked((int)0x80004005);
        const int PS_E_BADBYTENDX = unchecked((int)0x80040201);
        const int PS_E_BADBYTECOUNT = unchecked((int)0x80040202);
        const int PS_E_READFAILED = unchecked((int)0x80040203);
        const int PS_E_BADBITNDX = unchecked((int)0x80040205);
        const int PS_E_BADTYPE = unchecked((int)0x80040206);
        const int PS_E_NOTREGISTERED = unchecked((int)0x80040209);
        const int PS_E_NOTSINGLESCAN = unchecked((int)0x8004020A);
        const int PS_E_INVALIDSCANTYPE = unchecked((int)0x8004020B);
        const int PS_E_MODENOTPOSSIBLE = unchecked((int)0x8004020C);
        const int PS_E_NOTIFICATION_EXIST = unchecked((int)0x8004020D);
        const int PS_E_PLCNOTRUNNING = unchecked((int)0x8004020E);
        const int PS_E_NOTCONNECTED = unchecked((int)0x80040211);
        const int STG_E_CANTSAVE = unchecked((int)0x80030103);

        readonly object _lock = new object();
        byte[] _inputs = new byte[ImageSize];
        byte[] _outputs = new byte[ImageSize];
        byte[] _flags = new byte[ImageSize];
        Dictionary<int, byte[]> _blocks = new Dictionary<int, byte[]>();
        bool _connected;
        bool _paused;
        bool _scanNotify;
        string _state = "STOP";
        ScanModeConstants _scanMode = ScanModeConstants.S7EMU_SCANMODE_CONTINUOUS;
        RestartSwitchPositionConstants _startUpSwitch;

        public event ConnectionErrorEventHandler ConnectionError;
        public event PLCSimStateChangedEventHandler PLCSimStateChanged;
        public event ScanModeChangedEventHandler ScanModeChanged;
        public event ScanFinishedEventHandler ScanFinished;

        bool Fail(int error)
        {
            var handler = ConnectionError;
            if (handler != null)
                handler("S7ProSim", error);
            return false;
        }

        bool Check(bool ok, int error)
        {
            return ok || Fail(error);
        }

        /// <summary>
        /// Notifications come in order from one other thread, as they do from the separate
        /// PLCSIM process.
        /// </summary>
        static readonly BlockingCollection<Action> Notifications = StartNotifying();

        static BlockingCollection<Action> StartNotifying()
        {
            var notifications = new BlockingCollection<Action>();
            new Thread(() => { foreach (var notify in notifications.GetConsumingEnumerable()) notify(); }) { IsBackground = true }.Start();
            return notifications;
        }

        static void Notify(Delegate handler, string value)
        {
            if (handler != null)
                Notifications.Add(() => handler.DynamicInvoke(value));
        }

        public virtual void Connect()
        {
            if (_connected)
                return;
            _connected = true;
            // Connecting starts this object's own simulated CPU and its scan thread in this
            // process, while S7ProSim attaches to a PLCSIM that is already running.
            var thread = new Thread(ScanCycle) { IsBackground = true };
            thread.Start();
        }

        public virtual void ConnectExt(int InstanceNumber)
        {
            // InstanceNumber is ignored in this stub, unlike S7ProSim, which attaches to the
            // PLCSIM instance of that number.
            Connect();
        }

        public virtual void Disconnect()
        {
            if (Check(_connected, PS_E_NOTCONNECTED))
                _connected = false;
        }

        /// <summary>
        /// Scans every 10 ms while connected, unless the scan mode is single or the CPU is
        /// paused.
        /// </summary>
        void ScanCycle()
        {
            while (_connected)
            {
                if (_scanMode != ScanModeConstants.S7EMU_SCANMODE_SINGLE && !_paused)
                    Scan();
                Thread.Sleep(10);
            }
        }

        void Scan()
        {
            lock (_lock)
            {
                if (_state == "STOP")
                    return;
                Array.Copy(_inputs, _outputs, ImageSize);
            }
            var handler = ScanFinished;
            if (_scanNotify && handler != null)
                handler(_state);
        }

        public virtual string GetState()
        {
            return Check(_connected, PS_E_NOTCONNECTED) ? _state : string.Empty;
        }

        public virtual void SetState(string newVal)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(newVal == "STOP" || newVal == "RUN" || newVal == "RUN_P", PS_E_MODENOTPOSSIBLE))
                return;
            if (_state == newVal)
                return;
            _state = newVal;
            Notify(PLCSimStateChanged, newVal);
        }

        public virtual ScanModeConstants GetScanMode()
        {
            Check(_connected, PS_E_NOTCONNECTED);
            return _scanMode;
        }

        public virtual void SetScanMode(ScanModeConstants newVal)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(Enum.IsDefined(typeof(ScanModeConstants), newVal), PS_E_INVALIDSCANTYPE))
                return;
            _scanMode = newVal;
            Notify(ScanModeChanged, newVal.ToString());
        }

        public virtual void ExecuteSingleScan()
        {
            ExecuteNScans(1);
        }

        public virtual void ExecuteNScans(int NScanNumber)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(_scanMode == ScanModeConstants.S7EMU_SCANMODE_SINGLE, PS_E_NOTSINGLESCAN) || !Check(_state != "STOP", PS_E_PLCNOTRUNNING))
                return;
            for (var i = 0; i < NScanNumber; ++i)
                Scan();
        }

        /// <summary>
        /// Scans for MsNumber milliseconds, one scan each 10 ms.
        /// </summary>
        public virtual void ExecuteNmsScan(int MsNumber)
        {
            // No time passes here. MsNumber / 10 scans, at least one, run at once on the caller's
            // thread, so 25 ms gives 2 scans and 5 ms gives 1, and the call returns without
            // waiting MsNumber milliseconds.
            ExecuteNScans(Math.Max(1, MsNumber / 10));
        }

        public virtual void Pause()
        {
            if (Check(_connected, PS_E_NOTCONNECTED))
                _paused = true;
        }

        public virtual void Continue()
        {
            if (Check(_connected, PS_E_NOTCONNECTED))
                _paused = false;
        }

        public virtual PauseStateConstants GetPauseState()
        {
            Check(_connected, PS_E_NOTCONNECTED);
            return _paused ? PauseStateConstants.S7EMU_PAUSED : PauseStateConstants.S7EMU_RUNNING;
        }

        public virtual void BeginScanNotify()
        {
            if (Check(_connected, PS_E_NOTCONNECTED) && Check(!_scanNotify, PS_E_NOTIFICATION_EXIST))
                _scanNotify = true;
        }

        public virtual void EndScanNotify()
        {
            if (Check(_connected, PS_E_NOTCONNECTED) && Check(_scanNotify, PS_E_NOTREGISTERED))
                _scanNotify = false;
        }

        public virtual RestartSwitchPositionConstants GetStartUpSwitch()
        {
            Check(_connected, PS_E_NOTCONNECTED);
            // The switch position is only stored, and no restart in this stub reads it, while
            // PLCSIM uses it to choose a warm, hot or cold restart.
            return _startUpSwitch;
        }

        public virtual void SetStartUpSwitch(RestartSwitchPositionConstants postion)
        {
            if (Check(_connected, PS_E_NOTCONNECTED))
                _startUpSwitch = postion;
        }

        /// <summary>
        /// Restarts in RUN keeping the memory as it is.
        /// </summary>
        public virtual void HotStartWithSavedValues(int val)
        {
            // val is ignored in this stub, and so is the startup switch. This only sets RUN, and
            // it raises PLCSimStateChanged only if the state was not RUN already.
            SetState("RUN");
        }

        /// <summary>
        /// The bytes a value takes: a bool is one bit of a byte, other values are big-endian as in
        /// an S7 CPU.
        /// </summary>
        byte[] ToBytes(object value)
        {
            if (value is byte || value is sbyte)
                return new[] { unchecked((byte)Convert.ToInt32(value)) };
            if (value is short || value is ushort)
                return BitConverter.GetBytes(unchecked((ushort)Convert.ToInt32(value))).Reverse().ToArray();
            if (value is int || value is uint)
                return BitConverter.GetBytes(unchecked((uint)Convert.ToInt64(value))).Reverse().ToArray();
            if (value is float)
                return BitConverter.GetBytes((float)value).Reverse().ToArray();
            return null;
        }

        void WritePoint(byte[] memory, int ByteIndex, int BitIndex, object pData)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(ByteIndex >= 0 && ByteIndex < memory.Length, PS_E_BADBYTENDX) || !Check(BitIndex >= 0 && BitIndex < 8, PS_E_BADBITNDX))
                return;
            lock (_lock)
            {
                if (pData is bool)
                {
                    memory[ByteIndex] = (byte)((bool)pData ? memory[ByteIndex] | (1 << BitIndex) : memory[ByteIndex] & ~(1 << BitIndex));
                    return;
                }
                var bytes = ToBytes(pData);
                if (Check(bytes != null, PS_E_BADTYPE) && Check(ByteIndex + bytes.Length <= memory.Length, PS_E_BADBYTECOUNT))
                    bytes.CopyTo(memory, ByteIndex);
            }
        }

        void ReadPoint(byte[] memory, int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(ByteIndex >= 0 && ByteIndex < memory.Length, PS_E_BADBYTENDX) || !Check(BitIndex >= 0 && BitIndex < 8, PS_E_BADBITNDX) || !Check(Enum.IsDefined(typeof(PointDataTypeConstants), DataType), PS_E_BADTYPE))
                return;
            lock (_lock)
            {
                if (DataType == PointDataTypeConstants.S7EMU_PTDT_BOOL)
                    pData = (memory[ByteIndex] & (1 << BitIndex)) != 0;
                else
                    pData = memory[ByteIndex];
            }
        }

        public virtual void WriteInputPoint(int ByteIndex, int BitIndex, ref object pData)
        {
            WritePoint(_inputs, ByteIndex, BitIndex, pData);
        }

        public virtual void ReadOutputPoint(int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData)
        {
            ReadPoint(_outputs, ByteIndex, BitIndex, DataType, ref pData);
        }

        public virtual void WriteFlagValue(int ByteIndex, int BitIndex, ref object pData)
        {
            WritePoint(_flags, ByteIndex, BitIndex, pData);
        }

        public virtual void ReadFlagValue(int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData)
        {
            ReadPoint(_flags, ByteIndex, BitIndex, DataType, ref pData);
        }

        /// <summary>
        /// A write creates the block, or grows it to hold what is written.
        /// </summary>
        public virtual void WriteDataBlockValue(int BlockNum, int ByteIndex, int BitIndex, ref object pData)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(ByteIndex >= 0 && ByteIndex < 65536, PS_E_BADBYTENDX))
                return;
            lock (_lock)
            {
                byte[] block;
                if (!_blocks.TryGetValue(BlockNum, out block))
                    block = new byte[0];
                var bytes = pData is bool ? new byte[1] : ToBytes(pData);
                if (bytes == null)
                {
                    Fail(PS_E_BADTYPE);
                    return;
                }
                if (block.Length < ByteIndex + bytes.Length)
                    Array.Resize(ref block, ByteIndex + bytes.Length);
                _blocks[BlockNum] = block;
                WritePoint(block, ByteIndex, BitIndex, pData);
            }
        }

        public virtual void ReadDataBlockValue(int BlockNum, int ByteIndex, int BitIndex, PointDataTypeConstants DataType, ref object pData)
        {
            byte[] block;
            lock (_lock)
            {
                if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(_blocks.TryGetValue(BlockNum, out block), PS_E_READFAILED))
                    return;
            }
            ReadPoint(block, ByteIndex, BitIndex, DataType, ref pData);
        }

        public virtual void WriteInputImage(int StartIndex, ref object pData)
        {
            var bytes = pData as byte[];
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(bytes != null, PS_E_BADTYPE) || !Check(StartIndex >= 0 && StartIndex < ImageSize, PS_E_BADBYTENDX) || !Check(StartIndex + bytes.Length <= ImageSize, PS_E_BADBYTECOUNT))
                return;
            lock (_lock)
                bytes.CopyTo(_inputs, StartIndex);
        }

        public virtual void ReadOutputImage(int StartIndex, int ElementsToRead, ImageDataTypeConstants DataType, ref object pData)
        {
            if (!Check(_connected, PS_E_NOTCONNECTED) || !Check(StartIndex >= 0 && StartIndex < ImageSize, PS_E_BADBYTENDX) || !Check(ElementsToRead > 0 && StartIndex + ElementsToRead <= ImageSize, PS_E_BADBYTECOUNT))
                return;
            var bytes = new byte[ElementsToRead];
            lock (_lock)
                Array.Copy(_outputs, StartIndex, bytes, 0, ElementsToRead);
            pData = bytes;
        }

        /// <summary>
        /// Writes the state, the images, the flags and each data block to the file, a line each.
        /// </summary>
        public virtual void SavePLC(string FileName)
        {
            try
            {
                // The file holds text lines of Base64 that only StartPLCSim in this stub reads
                // back. It is not a PLCSIM file.
                var lines = new List<string> { _state, "I " + Convert.ToBase64String(_inputs), "Q " + Convert.ToBase64String(_outputs), "M " + Convert.ToBase64String(_flags) };
                lock (_lock)
                    lines.AddRange(_blocks.Select(b => "DB" + b.Key + " " + Convert.ToBase64String(b.Value)));
                File.WriteAllLines(FileName, lines);
            }
            catch (Exception)
            {
                Fail(STG_E_CANTSAVE);
            }
        }

        /// <summary>
        /// Loads a file that SavePLC wrote; an empty name starts with the memory as it is.
        /// </summary>
        public virtual void StartPLCSim(string plcFile)
        {
            if (string.IsNullOrEmpty(plcFile))
                return;
            try
            {
                // In this stub StartPLCSim only replaces the memory and the state. It starts no
                // PLCSIM application, and it raises no PLCSimStateChanged for the state it loads.
                var lines = File.ReadAllLines(plcFile);
                var parts = lines.Skip(1).Select(l => l.Split(' ')).ToDictionary(p => p[0], p => Convert.FromBase64String(p[1]));
                lock (_lock)
                {
                    _state = lines[0];
                    _inputs = parts["I"];
                    _outputs = parts["Q"];
                    _flags = parts["M"];
                    _blocks = parts.Where(p => p.Key.StartsWith("DB")).ToDictionary(p => int.Parse(p.Key.Substring(2)), p => p.Value);
                }
            }
            catch (Exception)
            {
                Fail(E_FAIL);
            }
        }

        public virtual void StartPLCSimExt(string plcFile)
        {
            StartPLCSim(plcFile);
        }
    }
}
