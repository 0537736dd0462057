/*
 * Tracks OPC items to poll for changes. Each Symbol gets a process-wide increasing handle on
 * construction, and SymbolMap keys symbols by that handle and refuses duplicates. ReadNewValue on
 * a SymbolItem reads the item through the driver and reports a value only when it differs from the
 * previous read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORNERIA.OPC
{
    internal abstract class Symbol
    {
        /// <summary>
        /// Shared by all Symbol subclasses; the first handle issued is 1, so 0 never names a
        /// symbol.
        /// </summary>
        private static int _counter = 0;
        protected static int CreateHandle()
        {
            return ++_counter;
        }

        public int Handle { get; set; }
        public string Address { get; set; }
        public int ByteIndex { get; set; }
        public int? BitIndex { get; set; }
        public object OldValue { get; set; }

        /// <summary>
        /// The address is an item name of the driver's group.
        /// </summary>
        public static Symbol CreateSymbol(string address)
        {
            return new SymbolItem(address);
        }

        public Symbol(string address)
        {
            // Rejects both null and empty addresses before a handle is consumed.
            if (string.IsNullOrEmpty(address))
                throw new ArgumentNullException();

            this.Handle = CreateHandle();
            this.Address = address;
        }

        public virtual object ReadNewValue(DriverOPC driver)
        {
            return null;
        }
    }

    internal class SymbolItem : Symbol
    {
        public SymbolItem(string address) : base(address)
        {
        }

        /// <summary>
        /// Reads the item as LsReadDeviceHelper does; returns null when it cannot be read or its
        /// value equals the last one read.
        /// </summary>
        public override object ReadNewValue(DriverOPC driver)
        {
            OPCAutomation.OPCItem item;
            string error;
            // After LsDisconnect the driver has no group to read from.
            var group = driver.LsOpcGroup;
            if (group == null || Microsoft.VisualStudio.ErrorHandler.Failed(driver.QGetOPCItem2(out error, group, this.Address, out item)))
                return null;

            object value, quality, timestamp;
            item.Read((int)OPCAutomation.OPCDataSource.OPCDevice, out value, out quality, out timestamp);
            // The first read always returns the value, since OldValue starts null; reads of 5, 5,
            // 7 return 5, null, 7. Equals on arrays compares references, so array values never
            // match.
            if (this.OldValue != null && this.OldValue.Equals(value))
                return null;

            this.OldValue = value;
            return value;
        }
    }

    internal class SymbolMap : Dictionary<int, Symbol>
    {
        public bool Add(Symbol symbol)
        {
            if (this.ContainsKey(symbol.Handle))
                return false;
            else
            {
                this.Add(symbol.Handle, symbol);
                return true;
            }
        }

        public Symbol Add(string address)
        {
            // Matching on Address is an exact, case-sensitive string compare over every entry; a
            // second symbol for the same address returns null and adds nothing.
            var count = this.Where(x => x.Value.Address == address).Count();
            if (count > 0)
                return null;

            var symbol = Symbol.CreateSymbol(address);
            this.Add(symbol.Handle, symbol);
            return symbol;
        }
    }
}
