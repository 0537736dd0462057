// An example host: it does a scripting host's part for one driver. It creates the driver by its
// ProgId, lets the user choose where the driver offers a dialog, connects it to its stand-in,
// writes and reads through its Ls* calls, monitors one address until a written change arrives,
// disconnects, and prints each call's result and what was read.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Base.Utility;
using TORNERIA.Base;
using TORNERIA.MX;
using TORNERIA.OPC;
using TORNERIA.S7;

static class Program
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    static bool _auto;

    static int Main(string[] args)
    {
        _auto = args.Contains("--auto");
        if (_auto)
        {
            // Loads the fonts once, before the drivers' threads open their boxes.
            new Form().Dispose();
            new Thread(AnswerAsAUser) { IsBackground = true }.Start();
        }
        switch (args.FirstOrDefault())
        {
            case "mx":
                Mx();
                return 0;
            case "opc":
                Opc();
                return 0;
            case "s7":
                S7();
                return 0;
        }
        Console.WriteLine("usage: Host mx|opc|s7 [--auto]");
        Console.WriteLine("--auto accepts each dialog's choice and closes each message box, for a run with nobody at the display.");
        return 2;
    }

    /// <summary>
    /// Finds the class registered under the ProgId, as COM does for a host, and creates it.
    /// </summary>
    static object Create(string progId)
    {
        var type = new[] { typeof(DriverMX), typeof(DriverOPC), typeof(DriverS7) }.SelectMany(t => t.Assembly.GetTypes())
            .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == progId));
        Console.WriteLine("{0}: {1}", progId, type.FullName);
        return Activator.CreateInstance(type);
    }

    static void Print(string call, object result, params object[] outputs)
    {
        Console.WriteLine("{0} -> {1}{2}", call, result, string.Concat(outputs.Select(o => " " + o)));
    }

    /// <summary>
    /// Writes the bytes from a host buffer, then reads as many back into a cleared one.
    /// </summary>
    static void WriteRead(string what, byte[] bytes, Func<IntPtr, object> write, Func<IntPtr, object> read)
    {
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            Print("LsWriteDevice " + what, write(buffer), BitConverter.ToString(bytes));
            Marshal.Copy(new byte[bytes.Length], 0, buffer, bytes.Length);
            var result = read(buffer);
            Print("LsReadDevice " + what, result, BitConverter.ToString(ByteArrayUtil.ToBytes(buffer, bytes.Length)));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Monitors the address: the first report gives its value, then change() writes a new one,
    /// and the next report is that change.
    /// </summary>
    static void Monitor(IBaseDriver driver, string address, Action change)
    {
        var reported = new AutoResetEvent(false);
        DelegateDataChange callback = (int count, ref object handles, ref object values) =>
        {
            Console.WriteLine("DataChange: handle {0} = {1}", ((int[])handles)[0], ((object[])values)[0]);
            reported.Set();
        };
        Print("QSetEventHandler_DataChange", driver.QSetEventHandler_DataChange(callback));
        int handle;
        Print("QAddMonitorSymbol " + address, driver.QAddMonitorSymbol(address, out handle), "handle " + handle);
        Settle();
        Print("QStartMonitor", driver.QStartMonitor());
        if (reported.WaitOne(Wait))
        {
            change();
            Console.WriteLine(reported.WaitOne(Wait) ? "the written change arrived" : "no change arrived");
        }
        Print("QStopMonitor", driver.QStopMonitor());
        GC.KeepAlive(callback);
    }

    static void Mx()
    {
        var mx = (ILsDriverMX)Create("TORNERIA.MX");
        int hr = 0;
        var err = LsErrorCode.NoError;
        MxCpuType cpuType;
        Print("LsDialogGetCpuType", mx.LsDialogGetCpuType(ref hr, out cpuType), cpuType);
        mx.LsConnect(ref hr, cpuType, ref err);
        Print("LsConnect", err, "hr " + hr);
        string cpu;
        int code;
        Print("QGetCpuType", mx.QGetCpuType(out cpu, out code), cpu, code);

        WriteRead("D0", new byte[] { 0x34, 0x12, 0x78, 0x56 },
            buffer => { mx.LsWriteDevice(ref hr, "D", 0, 4, buffer, ref err); return err; },
            buffer => { mx.LsReadDevice(ref hr, ref err, "D", 0, 4, buffer); return err; });
        WriteRead("M0", new byte[] { 0xa5 },
            buffer => { mx.LsWriteDevice(ref hr, "M", 0, 1, buffer, ref err); return err; },
            buffer => { mx.LsReadDevice(ref hr, ref err, "M", 0, 1, buffer); return err; });
        Monitor(mx, "D0", () => WriteRead("D0", new byte[] { 7, 0 },
            buffer => { mx.LsWriteDevice(ref hr, "D", 0, 2, buffer, ref err); return err; },
            buffer => { mx.LsReadDevice(ref hr, ref err, "D", 0, 2, buffer); return err; }));
        Print("LsDisconnect", mx.LsDisconnect(ref hr), "hr " + hr);
    }

    static void Opc()
    {
        var opc = (ILsDriverOPC)Create("TORNERIA.OPC.Kepware");
        string error, server, topic;
        Print("LsDialogGetLocalOpcServer", opc.LsDialogGetLocalOpcServer(out error, out server), server, error);
        Print("LsConnectLocal", opc.LsConnectLocal(out error, server), error);
        Print("LsDialogGetTopicOnDemand", opc.LsDialogGetTopicOnDemand(out error, out topic), topic, error);
        string[] symbols;
        Print("QBrowserGetAllSymbols " + topic, opc.QBrowserGetAllSymbols(out error, topic, out symbols), string.Join(", ", symbols ?? new string[0]));

        var err = LsErrorCode.enumOk;
        WriteRead("Device1.Counts[0][2]", new byte[] { 1, 2, 0xfe, 0x80 },
            buffer => { opc.LsWriteDevice(out error, "Device1.Counts[0][2]", 0, 4, LsDataType.twosComplement0, "SINT[3,4]", buffer, ref err); return err; },
            buffer => { opc.LsReadDevice(out error, "Device1.Counts[0][2]", 0, 4, LsDataType.twosComplement0, "SINT[3,4]", buffer, ref err); return err; });
        Monitor(opc, "Device1.Speed", () => WriteRead("Device1.Speed", new byte[] { 42 },
            buffer => { opc.LsWriteDevice(out error, "Device1.Speed", 0, 1, LsDataType.twosComplement0, "SINT", buffer, ref err); return err; },
            buffer => { opc.LsReadDevice(out error, "Device1.Speed", 0, 1, LsDataType.twosComplement0, "SINT", buffer, ref err); return err; }));
        Print("LsDisconnect", opc.LsDisconnect(out error), error);
    }

    static void S7()
    {
        var s7 = (ILsDriverS7)Create("TORNERIA.S7");
        int hr = 0;
        var err = LsErrorCode.NoError;
        Print("LsConnect", s7.LsConnect(ref hr), "hr " + hr);
        string state = null;
        Print("QGetState", s7.QGetState(ref state), state);

        // The CPU's program copies the inputs to the outputs each scan.
        WriteRead("I0 then Q0", new byte[] { 0x12, 0x34 },
            buffer => { s7.LsWriteDevice(ref hr, "I", 0, 2, buffer, ref err); return err; },
            buffer => { Thread.Sleep(100); s7.LsReadDevice(ref hr, "Q", 0, 2, buffer, ref err); return err; });
        WriteRead("MB10", new byte[] { 0xab },
            buffer => { s7.LsWriteDevice(ref hr, "M", 10, 1, buffer, ref err); return err; },
            buffer => { s7.LsReadDevice(ref hr, "M", 10, 1, buffer, ref err); return err; });
        WriteRead("DB1.DBB0", new byte[] { 0x41, 0x42, 0x43 },
            buffer => { s7.LsWriteDataBlock(ref hr, 1, 0, 3, buffer, ref err); return err; },
            buffer => { s7.LsReadDataBlock(ref hr, 1, 0, 3, buffer, ref err); return err; });
        Monitor(s7, "Q0", () => WriteRead("I0 then Q0", new byte[] { 0x56 },
            buffer => { s7.LsWriteDevice(ref hr, "I", 0, 1, buffer, ref err); return err; },
            buffer => { Thread.Sleep(100); s7.LsReadDevice(ref hr, "Q", 0, 1, buffer, ref err); return err; }));
        Print("LsDisconnect", s7.LsDisconnect(ref hr), "hr " + hr);
    }

    /// <summary>
    /// With --auto, waits until no box has been open for half a second, so that the monitor's
    /// box does not open while another thread opens one: Mono's Windows Forms fails then.
    /// </summary>
    static void Settle()
    {
        for (var quiet = 0; _auto && quiet < 500; quiet = Application.OpenForms.Count == 0 ? quiet + 50 : 0)
            Thread.Sleep(50);
    }

    /// <summary>
    /// With --auto: OK on each dialog, keeping its choice, and closes each message box.
    /// </summary>
    static void AnswerAsAUser()
    {
        var answered = new System.Collections.Generic.HashSet<Form>();
        for (;;)
        {
            Thread.Sleep(50);
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().Where(f => !answered.Contains(f)).ToArray();
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            foreach (var form in forms)
            {
                var selector = form as FormRadioSelector;
                try
                {
                    form.BeginInvoke(new Action(() =>
                    {
                        if (selector == null)
                            form.Close();
                        else
                            selector.AcceptButton.PerformClick();
                    }));
                }
                catch (InvalidOperationException)
                {
                    // Its window is not made yet: answer it on a later look.
                    continue;
                }
                answered.Add(form);
                Console.WriteLine("[auto] {0} \"{1}\"", selector == null ? "closes a message box" : "OK on", form.Text);
            }
        }
    }
}
