namespace TORNERIA.MX
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

    /// <summary>
    /// Represents a symbol address
    /// </summary>
    abstract class Symbol
    {
        /// <summary>
        /// The counter is shared by every Symbol subclass, so handles are unique across the whole
        /// process rather than per map.
        /// </summary>
        static int _counter = 0;

        /// <summary>
        /// The increment is not thread-safe, so two symbols created at the same time could get the
        /// same handle. The first handle is 1, so 0 never marks a real symbol.
        /// </summary>
        protected static int CreateHandle() { return ++_counter; }

        public int Handle { get; set; }
        public string Address { get; set; }      // MX address (X123.0, D50, etc.)
        public int ByteIndex { get; set; }       // byte index
        public int? BitIndex { get; set; } = null;    // bit index (optional)
        public object OldValue { get; set; }

        public Symbol(string address)
        {
            if (String.IsNullOrEmpty(address))
            {
                // An empty address is rejected the same way as null, with no parameter name given.
                throw new ArgumentNullException();
            }

            Handle = CreateHandle();
            Address = address;
        }

		public virtual object ReadNewValue(DriverMX driver)
		{
			return null;
		}

        /// <summary>
        /// Creates a Symbol with an specified address.
        /// </summary>
        /// <param name="address"></param>
        /// <returns>if failed, it returns null.</returns>
        public static Symbol CreateSymbol(string address)
		{
			if (String.IsNullOrEmpty(address) || !SymbolDevice.AddressRegex.IsMatch(address))
				return null;
			return new SymbolDevice(address);
		}
    }

    /// <summary>
    /// A device and its number as MX Component writes them, with an optional bit of its value:
    /// "D50" reads D50, "D50.3" bit 3 of D50.
    /// </summary>
    class SymbolDevice : Symbol
    {
        internal static readonly System.Text.RegularExpressions.Regex AddressRegex =
            new System.Text.RegularExpressions.Regex(@"^([A-Z]+[0-9][0-9A-F]*)(?:\.([0-9]|1[0-5]))?$");

        public SymbolDevice(string address) : base(address)
        {
            var match = AddressRegex.Match(address);
            if (match.Groups[2].Success)
                BitIndex = Convert.ToInt32(match.Groups[2].Value);
        }

        /// <summary>
        /// Returns null when the read fails or the value equals the last one read.
        /// </summary>
        public override object ReadNewValue(DriverMX driver)
        {
            int value;
            if (driver.GetDevice(Address.Split('.')[0], out value) != 0)
                return null;
            if (BitIndex != null)
                value = (value >> (int)BitIndex) & 1;

            if (OldValue != null && OldValue.Equals(value))
                return null;
            OldValue = value;
            return value;
        }
    }

    class SymbolMap : Dictionary<int, Symbol>
    {
        /// <summary>
        /// adds a symbol to the map
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns>if failed, it returns false.</returns>
        public bool Add(Symbol symbol)
        {
            // Duplicates are found by handle only, so two symbols with the same address can both
            // be added this way.
            if (ContainsKey(symbol.Handle))
            {
                return false;
            }
            base.Add(symbol.Handle, symbol);
            return true;
        }

        /// <summary>
        /// Adds a symbol with an specified address to the map.
        /// </summary>
        /// <param name="address"></param>
        /// <returns>if failed, it returns null. and not exception thrown.</returns>
        public Symbol Add(string address)
        {
            // Address matching is ordinal and case-sensitive, so "D50" and "d50" count as
            // different entries. The check scans every entry, so each add costs time in proportion
            // to the map size.
            int count = this.Where(x => x.Value.Address == address).Count();
            if (count > 0)
            {
                return null; // already exists
            }

            Symbol symbol = Symbol.CreateSymbol(address);
            if (symbol == null)
            {
                return null;
            }
            // This calls the two-argument Dictionary.Add, which throws if the handle already
            // exists, unlike the bool-returning overload above.
            this.Add(symbol.Handle, symbol);

            return symbol;
        }
    }
}
