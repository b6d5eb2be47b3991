using System;
using Humanizer;

namespace Galroza.Util.Extensions
{
    /// <summary>
    /// RoundUp uses Ceiling, so -2.1 becomes -2. ToFileSize keeps at most two decimals: 1536 bytes
    /// gives "1.5 KB".
    /// </summary>
    public static class NumberExtensions
    {
        /// <summary>
        ///     True when the amount has a fractional part (is not a whole number).
        /// </summary>
        public static bool IsPartialAmount(this decimal amount) => amount != decimal.Truncate(amount);

        /// <summary>
        ///     The amount rounded up to the next whole number.
        /// </summary>
        public static decimal RoundUp(this decimal amount) => Math.Ceiling(amount);

        /// <summary>
        ///     A byte count in readable units, e.g. "1.46 MB".
        /// </summary>
        public static string ToFileSize(this long bytes) => bytes.Bytes().Humanize("#.##");
    }
}
