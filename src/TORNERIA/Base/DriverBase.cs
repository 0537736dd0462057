using System;
using System.Runtime.InteropServices;

namespace TORNERIA.Base
{
    /// <summary>
    /// Turns host buffer contents into the values the drivers hand to their devices.
    /// </summary>
    public static class DriverBase
    {
        /// <summary>
        /// Bytes one element of the type takes in a host buffer.
        /// </summary>
        public static int GetTypeLength(LsDataType eType)
        {
            return 1;
        }

        /// <summary>
        /// The base type name an OPC type string such as "SINT[3,4]" begins with.
        /// </summary>
        public static string GetTypeString(LsDataType eType)
        {
            return "SINT";
        }

        public static object CreateObject(LsDataType eType, IntPtr hBuffer)
        {
            return (sbyte)Marshal.ReadByte(hBuffer);
        }

        /// <summary>
        /// BYTE1 gives a byte; DWORD1 gives a two-byte value read high byte first, so the bytes
        /// reach a PLC word in the order they stand in the buffer.
        /// </summary>
        public static object CreateObjectWithBuffer(LsBufferLengthConstants eLength, IntPtr hBuffer)
        {
            if (eLength == LsBufferLengthConstants.DWORD1)
            {
                return (ushort)((Marshal.ReadByte(hBuffer) << 8) | Marshal.ReadByte(hBuffer, 1));
            }
            return Marshal.ReadByte(hBuffer);
        }
    }
}
