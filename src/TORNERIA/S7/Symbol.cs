/*
 * Turns monitor addresses such as "Q4.2" or "M10" into objects that know the simulator area, byte,
 * bit and data type to poll, and that remember the last value seen. CreateSymbol picks the
 * subclass from the first letter, each constructor parses the byte and the optional bit, and
 * ReadNewValue reads through the driver and returns a value only when it differs from OldValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using S7PROSIMLib;

namespace TORNERIA.S7
{
    internal abstract class Symbol
    {
        /// <summary>
        /// Shared by every symbol, so handles are unique among all symbols and the first one is 1.
        /// </summary>
        private static int _counter = 0;

        protected static int CreateHandle()
        {
            return _counter += 1;
        }

        public int Handle { get; set; }

        public string Address { get; set; }

        public PointDataTypeConstants DataType { get; set; }

        public int ByteIndex { get; set; }

        public int? BitIndex { get; set; }
        public object OldValue { get; set; }

        public Symbol(string address)
        {
            if( string.IsNullOrEmpty(address) )
            {
                throw new ArgumentNullException();
            }

            this.Handle = CreateHandle();
            this.Address = address;
        }

        /// <summary>
        /// The base reports no change; SymbolQ and SymbolM override it to read from the driver.
        /// </summary>
        public virtual object ReadNewValue(DriverS7 driver)
        {
            return null;
        }

        public static Symbol CreateSymbol( string address )
        {
            // Returns null for any first letter other than Q or M, which SymbolMap treats as a
            // failed add.
            var split = address.Split('.');

            if( split[0][0] == 'Q' )
            {
                return new SymbolQ(address);
            }

            if( split[0][0] == 'M' )
            {
                return new SymbolM(address);
            }

            return null;
        }
    }

    internal class SymbolQ : Symbol
    {
        public SymbolQ( string address ) : base(address)
        {
            this.DataType = PointDataTypeConstants.S7EMU_PTDT_BYTE;

            var split = address.Split('.');

            // "Q4.2" gives byte 4 and bit 2 read as BOOL, while "Q4" gives byte 4 read as BYTE.
            this.ByteIndex = Convert.ToInt32(split[0].Remove(0, 1));
            if( split.Count() > 1 )
            {
                this.BitIndex = Convert.ToInt32(split[1]);
                this.DataType = PointDataTypeConstants.S7EMU_PTDT_BOOL;
            }
        }

        public override object ReadNewValue(DriverS7 driver)
        {
            var newValue = new object();
            driver.QReadOutputPoint(this.ByteIndex,
            this.BitIndex == null ? 0 : (int)this.BitIndex,
            this.DataType,
            ref newValue);

            // The first read always reports, because OldValue starts out null.
            if (this.OldValue != null)
            {
                if (this.OldValue.Equals(newValue))
                {
                    return null;
                }
            }

            this.OldValue = newValue;
            return newValue;
        }
    }

    internal class SymbolM : Symbol
    {
        public SymbolM(string address) : base(address)
        {
            DataType = PointDataTypeConstants.S7EMU_PTDT_BYTE;

            var split = address.Split('.');

            // "M10.3" gives flag byte 10 and bit 3 read as BOOL, while "M10" reads the whole byte.
            ByteIndex = Convert.ToInt32(split[0].Remove(0, 1));
            if( split.Count() > 1 )
            {
                BitIndex = Convert.ToInt32(split[1]);
                DataType = PointDataTypeConstants.S7EMU_PTDT_BOOL;
            }
        }

        public override object ReadNewValue(DriverS7 driver)
        {
            var newValue = new object();
            driver.QReadFlagValue(this.ByteIndex,
            this.BitIndex == null ? 0 : (int)this.BitIndex,
            this.DataType,
            ref newValue);

            if( this.OldValue != null )
            {
                if( this.OldValue.Equals(newValue) )
                {
                    return null;
                }
            }

            this.OldValue = newValue;
            return newValue;
        }
    }
}
