// Stand-in for the add-in SDK's collection helper ContainsInvariant (Evritra.VantageService.Utilities).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.VantageService.Utilities
{
    public static class CollectionExtensions
    {
        /// <summary>Whether the sequence holds the text, ignoring case (invariant culture).</summary>
        public static bool ContainsInvariant(this IEnumerable<string> values, string value) =>
            values.Any(v => string.Equals(v, value, StringComparison.InvariantCultureIgnoreCase));
    }
}
