// Stand-in for MX Component's ActSupport control (a COM component that cannot be had here), used
// on this machine in place of src/ACTSUPPORTLib: it gives the texts of the ActLLT stand-in's
// error codes. Not the vendor's code.
using System.Collections.Generic;

namespace ACTSUPPORTLib
{
    public class ActSupportClass
    {
        static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { 0x01801001, "The communication line is not open. Call Open first." },
            { 0x01802001, "Device error: the device name or number is not supported." },
            { 0x01802021, "Size error: the number of points or bytes is out of range." },
            { 0x01802031, "Parameter error: the value is out of range." },
        };

        /// <summary>
        /// 0 with the text of a known code; E_FAIL, with no text, for any other code.
        /// </summary>
        public virtual int GetErrorMessage(int lErrorCode, out string lpszErrorMessage)
        {
            return Messages.TryGetValue(lErrorCode, out lpszErrorMessage) ? 0 : unchecked((int)0x80004005);
        }
    }
}
