namespace TORNERIA.Base
{
    /// <summary>
    /// When a driver shows a message box. Each part names the levels its own way; the names of one
    /// level share its value.
    /// </summary>
    public enum MessageBoxVerbosity
    {
        SHOW_NOTHING = 0,
        dontShow = SHOW_NOTHING,
        Silent = SHOW_NOTHING,

        SHOW_ALL = 1,
        showFull = SHOW_ALL,
        Debug = SHOW_ALL,
    }

    public enum LsErrorCode
    {
        NoError = 0,
        enumOk = NoError,
        VendorSpecificFailure,
        WrongOffsetLength,
        internalError,
        S7PlsimCallFailed,
        InvalidMemoryAddress,
    }

    /// <summary>
    /// Lengths of a value taken from a host buffer. Word, Dword and Qword are the K2, K4 and K8
    /// groups of MX bit devices (8, 16 and 32 bits); BYTE1 is one byte and DWORD1 two.
    /// </summary>
    public enum LsBufferLengthConstants
    {
        Word,
        Dword,
        Qword,
        BYTE1,
        DWORD1,
    }

    /// <summary>
    /// Element types of the host's device buffers. Both are signed 8-bit values, the SINT of an
    /// OPC type string.
    /// </summary>
    public enum LsDataType
    {
        twosComplement0,
        twosComplement1,
    }
}
