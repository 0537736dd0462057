using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Base.Utility
{
    /// <summary>
    /// Moves bytes between host buffers and managed values. Words are little-endian: low byte
    /// first, so 0x1234 is 0x34,0x12.
    /// </summary>
    public static class ByteArrayUtil
    {
        public static byte[] ToBytes(IntPtr hBuffer, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(hBuffer, bytes, 0, length);
            return bytes;
        }

        public static byte[] ToBytes(ushort value)
        {
            return new byte[] { (byte)(value & 0xff), (byte)(value >> 8) };
        }

        /// <summary>
        /// The bytes of a string in the system's ANSI encoding.
        /// </summary>
        public static byte[] ToBytes(this object value)
        {
            return Encoding.Default.GetBytes(value.ToString());
        }

        public static ushort ToUint16(byte[] bytes)
        {
            return (ushort)(bytes[0] | (bytes[1] << 8));
        }

        /// <summary>
        /// One word per byte pair; a last odd byte is dropped.
        /// </summary>
        public static ushort[] ToUint16s(byte[] bytes)
        {
            var words = new ushort[bytes.Length / 2];
            for (var i = 0; i < words.Length; ++i)
                words[i] = (ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
            return words;
        }

        public static void FillBytePtrBuffer(IntPtr hBuffer, byte[] bytes)
        {
            Marshal.Copy(bytes, 0, hBuffer, bytes.Length);
        }

        /// <summary>
        /// Writes a byte, a signed byte or each element of an array of them, and returns the
        /// position just past what it wrote.
        /// </summary>
        public static IntPtr FillBytePtrBufferWithObject(IntPtr hBuffer, object value)
        {
            var array = value as Array;
            if (array != null)
            {
                foreach (var item in array)
                    hBuffer = FillBytePtrBufferWithObject(hBuffer, item);
                return hBuffer;
            }
            Marshal.WriteByte(hBuffer, value is sbyte ? unchecked((byte)(sbyte)value) : Convert.ToByte(value));
            return hBuffer.IncrementIntPtr(1);
        }

        /// <summary>
        /// Reads the bytes as a string up to the first zero byte.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            var length = Array.IndexOf(bytes, (byte)0);
            return Encoding.Default.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }
    }

    public static class IntPtrUtil
    {
        public static IntPtr IncrementIntPtr(this IntPtr hBuffer, int count)
        {
            return new IntPtr(hBuffer.ToInt64() + count);
        }
    }
}
