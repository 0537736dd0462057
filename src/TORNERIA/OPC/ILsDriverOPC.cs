/*
 * Extends IDriverOPC with Ls-prefixed operations that return LsErrorCode instead of an int. They
 * cover local server listing and connection, topic and server selection dialogs, and block reads
 * and writes of device data through a caller-supplied native buffer. DefaultAccessPath and a
 * re-declared Verbosity complete the interface.
 */
using TORNERIA.Base;
using System;
using System.Runtime.InteropServices;

namespace TORNERIA.OPC
{
    [Guid("A7CC060C-D8FF-40E0-AF8C-6BAC05545226")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILsDriverOPC : IDriverOPC
    {
        [DispId(1)]
        LsErrorCode LsGetLocalServerList(out string error, out string[] serverlist);
        [DispId(3)]
        LsErrorCode LsConnectLocal(out string error, string opcServer);
        [DispId(5)]
        LsErrorCode LsDisconnect(out string error);
        [DispId(6)]
        LsErrorCode LsGetAllTopics(out string error, out string[] topiclist);
        [DispId(7)]
        LsErrorCode LsDialogGetLocalOpcServer(out string error, out string server);
        [DispId(9)]
        LsErrorCode LsDialogGetTopicOnDemand(out string error, out string topic);

        /// <summary>
        /// The void device methods report status through ref nErrCode plus the out error text. The
        /// string variants take a string count and a per-string byte maximum instead of a byte
        /// length.
        /// </summary>
        [DispId(21)]
        void LsReadDevice(out string error, string itemNameStart, int nOffset, int byteLength, LsDataType eType, string dataType, IntPtr hBuffer, ref LsErrorCode nErrCode);
        [DispId(22)]
        void LsWriteDevice(out string error, string itemNameStart, int nOffset, int byteLength, LsDataType eType, string dataType, IntPtr hBuffer, ref LsErrorCode nErrCode);
        [DispId(23)]
        void LsReadStringDevice(out string error, string itemNameStart, int nOffset, int nMaxBytesInAString, int nStrings, string dataType, IntPtr hBuffer, ref LsErrorCode nErrCode);
        [DispId(24)]
        void LsWriteStringDevice(out string error, string itemNameStart, int nOffset, int nMaxBytesInAString, int nStrings, string dataType, IntPtr hBuffer, ref LsErrorCode nErrCode);

        [DispId(31)]
        new MessageBoxVerbosity Verbosity { get; set; }
        [DispId(32)]
        string DefaultAccessPath { get; set; }
    }
}
