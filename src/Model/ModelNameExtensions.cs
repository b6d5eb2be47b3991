using System.Text.RegularExpressions;

namespace Galroza.Model
{
    public static class ModelNameExtensions
    {
        /// <summary>
        /// Splits before a capital that follows a lowercase letter, and inside a capital run before
        /// its last capital. "AlphaWithRfid" becomes "Alpha With Rfid". Digits never split, so
        /// "Inroad3" and "KAT1" stay whole.
        /// </summary>
        private static readonly Regex WordBoundary = new Regex("(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");

        /// <summary>
        ///     The machine's name as shown to people and used in media file names, e.g. "Dual Inroad Lower Start".
        /// </summary>
        public static string FullName(this MachineType machineType) => SplitWords(machineType.ToString());

        public static string Name(this HardwareRevision hardwareRevision) => SplitWords(hardwareRevision.ToString());

        private static string SplitWords(string identifier) => WordBoundary.Replace(identifier, " ");
    }
}
