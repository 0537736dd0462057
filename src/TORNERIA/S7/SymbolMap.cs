using System;
using System.Collections.Generic;
using System.Linq;

using S7PROSIMLib;

namespace TORNERIA.S7
{
    /// <summary>
    /// Keyed by symbol handle; the monitor thread iterates this map under a lock, which the
    /// driver also takes to add, remove or clear symbols.
    /// </summary>
    internal class SymbolMap : Dictionary<int, Symbol>
    {
        public bool Add( Symbol symbol )
        {
            if( ContainsKey(symbol.Handle) )
            {
                return false;
            }

            Add(symbol.Handle, symbol);
            return true;
        }

        /// <summary>
        /// An address already present or not starting with Q or M returns null and leaves the map
        /// unchanged.
        /// </summary>
        public Symbol Add( string address )
        {
            // Comparison is exact and case-sensitive, so "q1" and "Q1" count as different
            // addresses.
            var count = this.Where(x => x.Value.Address == address).Count();
            if( count > 0 )
            {
                return null;
            }

            // The handle counter has already advanced when creation succeeds, even if the caller
            // drops the symbol.
            Symbol symbol = Symbol.CreateSymbol(address);
            if( symbol == null )
            {
                return null;
            }

            Add(symbol.Handle, symbol);
            return symbol;
        }
    }
}
