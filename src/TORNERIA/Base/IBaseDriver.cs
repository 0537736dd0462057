using System.Runtime.InteropServices;

namespace TORNERIA.Base
{
    /// <summary>
    /// The COM surface that DriverMX, DriverOPC and DriverS7 share, so a host reaches these
    /// members through any of them.
    /// </summary>
    [Guid("0D6A6C2E-7F0B-4E55-9B57-2B8E5C1A9F30")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBaseDriver
    {
        MessageBoxVerbosity Verbosity { get; set; }

        bool Connected { get; }

        int QGetErrorString(int errorCode, out string errorString);

        #region monitor
        int QClearMonitorSymbols();

        int QAddMonitorSymbol(string address, out int handle);

        int QRemoveMonitorSymbol(int handle);

        int QStartMonitor();

        int QStopMonitor();

        int QSetEventHandler_DataChange(DelegateDataChange callback);

        int QGetAddressFromHandle(int handle, out string address);
        #endregion
    }

    /// <summary>
    /// Called by a monitor thread with the handles of the changed symbols and their new values,
    /// index-aligned, each boxed as an array.
    /// </summary>
    public delegate void DelegateDataChange(int count, ref object handles, ref object values);

    /// <summary>
    /// A device address or type string that cannot be resolved.
    /// </summary>
    public class AddressException : System.Exception
    {
        public AddressException(string message) : base(message)
        {
        }
    }
}
