/*
 * Declares the dual COM interface through which callers reach DriverS7's status-returning
 * simulator operations, each method fixed to a dispatch ID from 1 to 17.
 */
using System;

using System.Runtime.InteropServices;

using TORNERIA.Base;

using S7PROSIMLib;

namespace TORNERIA.S7
{
    /// <summary>
    /// Late-bound callers reach members by these dispatch IDs, so changing a number changes which
    /// method an existing caller reaches.
    /// </summary>
    [Guid("4C098DC4-A9F0-46C1-AFE0-6DB6514E6DFA"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDriverS7:
        IBaseDriver
    {
        [DispId(1)]
        int QConnect();

        [DispId(2)]
        int QDisconnect();

        [DispId(3)]
        int QWriteInputPoint( int nByte, int nBit, ref object pData );

        [DispId(4)]
        int QReadOutputPoint( int nByte, int nBit, PointDataTypeConstants eDataType, ref object pData );

        [DispId(5)]
        int QWriteDataBlockValue( int nBlock, int nByte, int nBit, ref object pData );

        [DispId(6)]
        int QReadDataBlockValue( int nBlock, int nByte, int nBit, PointDataTypeConstants eDataType, ref object pData );

        [DispId(7)]
        int QWriteFlagValue( int nByte, int nBit, ref object pData );

        [DispId(8)]
        int QReadFlagValue( int nByte, int nBit, PointDataTypeConstants eDataType, ref object pData );

        [DispId(9)]
        int QWriteInputImage( int nStart, ref object pData );

        [DispId(10)]
        int QReadOutputImage( int nStart, int nElementsToRead, ImageDataTypeConstants DataType, ref object pData );

        [DispId(11)]
        int QSetState( string state );

        [DispId(12)]
        int QSetStateStop();

        [DispId(13)]
        int QSetStateRun();

        [DispId(14)]
        int QSetStateRunP();

        [DispId(15)]
        int QGetState( ref string state );

        [DispId(16)]
        int QSetScanMode( ScanModeConstants newVal );

        /// <summary>
        /// Redeclared with new so that it gets dispatch ID 17 on this interface, hiding the member
        /// inherited from IBaseDriver.
        /// </summary>
        [DispId(17)]
        new MessageBoxVerbosity Verbosity { get; set; }
    }
}
