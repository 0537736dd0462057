using System;

using System.Runtime.InteropServices;

using TORNERIA.Base;

namespace TORNERIA.S7
{
    /// <summary>
    /// Derives from IDriverS7 but reuses DispIds 1 to 8; on this interface's dispatch those numbers
    /// mean the Ls methods.
    /// </summary>
    [Guid("602E46FC-6B69-4F7C-BAE9-484492B5BDC1"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILsDriverS7:
        IDriverS7
    {
        /// <summary>
        /// 
        /// </summary>
        /// <returns>
        /// status 가 LSError 인 경우에는 문자열로된 에러 코드가 할당된다
        /// 다른 status 인 경우에는 문자열에는 아무것도 할당되지 않는다
        /// stateus 가 VendorCallFailed 인 경우는 문자열 없이 정수로 된 에러코드만 할당된다
        /// 그 외의 경우에는 에러코드도 할당되지 않는다
        /// 에러코드가 할당되지 않는 경우는 정수로 script 에서 -1 가 할당된다
        /// </returns>
        [DispId(1)]
        LsErrorCode
            LsConnect( ref int hResult );

        [DispId(2)]
        LsErrorCode
            LsDisconnect( ref int hResult );

        [DispId(3)]
        void
            LsReadDevice( ref int hResult,
                string address, int byteIndex, int nByteLength
                ,
                IntPtr hBuffer,
                ref LsErrorCode nErrCode
                );

        [DispId(4)]
        void
            LsWriteDevice( ref int hResult,
                string address, int byteIndex, int nByteLength
                ,
                IntPtr hBuffer,
                ref LsErrorCode nErrCode
                );
        /// <summary>
        /// Get vendor specific error code string
        /// </summary>
        /// <returns>throw away</returns>
        [DispId(5)]
        LsErrorCode
            LsGetVendorSpecificErrorString( int errorCode, out string errorString );

        /// <summary>
        /// Redeclared again so it has DispId 6 on this interface.
        /// </summary>
        [DispId(6)]
        new MessageBoxVerbosity Verbosity { get; set; }

        [DispId(7)]
        void LsReadDataBlock( 
            ref int hResult, 
            int blockIndex, 
            int byteIndex, 
            int length,
            IntPtr hBuffer, 
            ref LsErrorCode nErrCode );

        /// <summary>
        /// Writes in 2-byte steps, with a final single byte when length is odd.
        /// </summary>
        [DispId(8)]
        void LsWriteDataBlock( 
            ref int hResult, 
            int blockIndex, 
            int byteIndex, 
            int length,
            IntPtr hBuffer, 
            ref LsErrorCode nErrCode );
    }
}
