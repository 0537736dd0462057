using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Base.Utility;
using TORNERIA.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORNERIA.Tests
{
    /// <summary>
    /// Plays the user in front of the drivers: a thread that watches the open forms, notes the
    /// text of each message box and closes it, and answers each FormRadioSelector with Answer
    /// (OK by default).
    /// </summary>
    static class User
    {
        static readonly List<string> _seen = new List<string>();
        static readonly HashSet<Form> _answered = new HashSet<Form>();

        public static Action<FormRadioSelector> Answer;

        static User()
        {
            // Loads the fonts once, before the drivers' threads open their boxes.
            new Form().Dispose();
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public static void Start()
        {
        }

        static void Watch()
        {
            for (;;)
            {
                Thread.Sleep(20);
                Form[] forms;
                try
                {
                    forms = Application.OpenForms.Cast<Form>().Where(f => !_answered.Contains(f)).ToArray();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                foreach (var form in forms)
                {
                    var selector = form as FormRadioSelector;
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    try
                    {
                        form.BeginInvoke(new Action(() =>
                        {
                            if (selector == null)
                                form.Close();
                            else if (Answer != null)
                                Answer(selector);
                            else
                                selector.AcceptButton.PerformClick();
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                        // Its window is not made yet: answer it on a later look.
                        continue;
                    }
                    _answered.Add(form);
                    lock (_seen)
                        _seen.Add(text == null ? form.Text : (string)text.GetValue(form));
                }
            }
        }

        public static void Forget()
        {
            lock (_seen)
                _seen.Clear();
        }

        /// <summary>
        /// Waits until a box whose text holds the given text has been seen, and no form is open
        /// any more: Mono's Windows Forms may fail when two threads show one at the same time.
        /// </summary>
        public static bool Saw(string text, int milliseconds = 5000)
        {
            return Until(() =>
            {
                lock (_seen)
                    if (!_seen.Any(s => s != null && s.Contains(text)))
                        return false;
                try
                {
                    return Application.OpenForms.Count == 0;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }, milliseconds);
        }

        /// <summary>
        /// The radio buttons of a dialog, and the text of the one checked.
        /// </summary>
        public static string[] Choices(Control control, out string chosen)
        {
            var buttons = new List<RadioButton>();
            var pending = new Queue<Control>(new[] { control });
            while (pending.Count > 0)
            {
                var c = pending.Dequeue();
                var rb = c as RadioButton;
                if (rb != null)
                    buttons.Add(rb);
                foreach (Control child in c.Controls)
                    pending.Enqueue(child);
            }
            var checkedButton = buttons.FirstOrDefault(b => b.Checked);
            chosen = checkedButton == null ? null : checkedButton.Text;
            return buttons.Select(b => b.Text).ToArray();
        }

        /// <summary>
        /// Waits until the condition holds, or the time is up.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            for (var waited = 0; waited < milliseconds; waited += 20)
            {
                if (condition())
                    return true;
                Thread.Sleep(20);
            }
            return condition();
        }
    }

    /// <summary>
    /// What a driver's data-change callback received, by handle.
    /// </summary>
    class Changes
    {
        readonly List<KeyValuePair<int, object>> _received = new List<KeyValuePair<int, object>>();
        Thread _reporter;

        public void Callback(int count, ref object handles, ref object values)
        {
            var h = (int[])handles;
            var v = (object[])values;
            lock (_received)
            {
                _reporter = Thread.CurrentThread;
                for (var i = 0; i < count; ++i)
                    _received.Add(new KeyValuePair<int, object>(h[i], v[i]));
            }
        }

        /// <summary>
        /// Hands this callback to the driver and starts its monitor.
        /// </summary>
        public void Start(IBaseDriver driver)
        {
            driver.QSetEventHandler_DataChange(Callback);
            User.Forget();
            Assert.Equal(0, driver.QStartMonitor());
        }

        /// <summary>
        /// Stops the monitor and starts it again at once, then makes a change: the thread that
        /// reported so far ends, and the new one reports the change.
        /// </summary>
        public void Restart(IBaseDriver driver, Action change, int handle, object value)
        {
            Thread old;
            lock (_received)
                old = _reporter;
            driver.QStopMonitor();
            Start(driver);
            // Only what arrives from now on counts, so the value may have been reported before.
            Clear();
            change();
            Assert.True(Arrived(handle, value));
            // Unless asked for every box, the monitor waits for no box, nor keeps the process alive.
            Assert.False(User.Saw("Entering monitor cycle", 0));
            Assert.True(old.Join(1000));
            lock (_received)
            {
                Assert.NotSame(old, _reporter);
                Assert.True(_reporter.IsBackground);
            }
        }

        public bool Arrived(int handle, object value, int milliseconds = 5000)
        {
            return User.Until(() =>
            {
                lock (_received)
                    return _received.Any(r => r.Key == handle && Equals(r.Value, value));
            }, milliseconds);
        }

        public void Clear()
        {
            lock (_received)
                _received.Clear();
        }

        public int Count
        {
            get
            {
                lock (_received)
                    return _received.Count;
            }
        }
    }

    static class HostBuffer
    {
        /// <summary>
        /// Hands write a host buffer holding the bytes, then read the same buffer cleared, and
        /// gives back what read left in it.
        /// </summary>
        public static byte[] RoundTrip(byte[] bytes, Action<IntPtr> write, Action<IntPtr> read)
        {
            var buffer = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                write(buffer);
                Marshal.Copy(new byte[bytes.Length], 0, buffer, bytes.Length);
                read(buffer);
                var result = new byte[bytes.Length];
                Marshal.Copy(buffer, result, 0, bytes.Length);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
