/*
 * Holds the lock and stop counter shared with the monitor methods, the monitor loop itself, and
 * ShowMessageOnDemand, which every wrapped base call returns through. The monitor asks each Symbol
 * for a new value through this driver, so its reads use the same wrapped calls and verbosity as
 * any other caller.
 */
namespace TORNERIA.MX {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using TORNERIA.Base;
    using Microsoft.VisualStudio;
    using CmdRes = System.Int32;

    public partial class DriverMX
    {
        /// <summary>
        /// Guards SymbolMap between the symbol methods and the monitor thread.
        /// </summary>
        object mutex;
        // QStopMonitor counts up, and each monitor runs while the count is the one it started with.
        int _stop_count;

        /// <summary>
        /// Polls every mapped symbol about every 100 ms until QStopMonitor, and only the values
        /// reported as changed are passed to the callback. The sleep happens while the lock is
        /// held, so other users of mutex wait through it.
        /// </summary>
        void ThreadProcMonitor(int stopCount)
        {
            try
            {
                if (Verbosity == MessageBoxVerbosity.SHOW_ALL)
                    MessageBox.Show("Entering monitor cycle");

                while (_stop_count == stopCount)
                {
                    lock (mutex)
                    { 
                        var handles = new List<int>();
                        var values = new List<object>();

                        foreach (var pairHandleSymbol in SymbolMap)
                        {
                            // A null result leaves the symbol out of this pass; the two lists stay
                            // index-aligned, one pair per reported symbol.
                            var value = pairHandleSymbol.Value.ReadNewValue(this);
                            if (value != null && DataChangeEventHandler != null)
                            {
                                handles.Add(pairHandleSymbol.Key);
                                values.Add(value);
                            }
                        }

                        if (DataChangeEventHandler != null && handles.Count > 0)
                        {
                            // Boxed as object arrays because the callback takes them by reference.
                            object handles_ = handles.ToArray();
                            object values_ = values.ToArray();
                            DataChangeEventHandler(handles.Count, ref handles_, ref values_);
                        }

                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("");
                // After the empty trace line the exception is rethrown and leaves the thread
                // unhandled, which in .NET ends the process.
                throw;
            }
        }
        int ShowMessageOnDemand(CmdRes hr, string messageProgress=null)
        {
            if (Verbosity == MessageBoxVerbosity.SHOW_NOTHING)
            {
                return hr;
            }
            var stackTrace = new System.Diagnostics.StackTrace(0, true);
            // Frame 1 is the direct caller, such as the GetDevice override, and its name becomes
            // the box title.
            var methodName = stackTrace.GetFrames()[1].GetMethod().Name;
            if (hr == VSConstants.S_OK)
            {
                if (Verbosity == MessageBoxVerbosity.SHOW_ALL && messageProgress != null)
                {
                    MessageBox.Show(messageProgress, methodName);
                }
                return hr;

            }
            else
            {
                if (messageProgress == null)
                {
                    string message;
                    var rcode = QGetErrorString(hr, out message);
                    if (rcode != VSConstants.S_OK)
                    {
                        MessageBox.Show("Some problem for COM interfaces.", methodName);
                        return hr;
                    }
                    var funcName = string.Format("{0}()@{1}",methodName, ModuleName);
                    MessageBox.Show(message, funcName);
                }

                return hr;
            }
        }
    }
}
