/*
 * Classifies WPF Key values for the view models' keyboard handlers and turns digit keys into the
 * character they type. The range checks rely on the Key enum keeping D0 to D9, NumPad0 to NumPad9,
 * A to Z and F1 to F24 as runs of consecutive values.
 */
using System.Windows.Input;

namespace Galroza.Util.Wpf.Extensions
{
    public static class KeyExtensions
    {
        public static bool IsNumber(this Key key) => (key >= Key.D0 && key <= Key.D9) || (key >= Key.NumPad0 && key <= Key.NumPad9);

        public static bool IsLetter(this Key key) => key >= Key.A && key <= Key.Z;

        public static bool IsSpace(this Key key) => key == Key.Space;

        public static bool IsBackSpace(this Key key) => key == Key.Back;

        public static bool IsEnter(this Key key) => key == Key.Enter;

        public static bool IsTab(this Key key) => key == Key.Tab;

        public static bool IsShift(this Key key) => key == Key.LeftShift || key == Key.RightShift;

        public static bool IsFunctionKey(this Key key) => key >= Key.F1 && key <= Key.F24;

        /// <summary>
        ///     The character a key types: "7" for D7 and NumPad7, "A" for A, " " for Space; otherwise the key's name.
        /// </summary>
        public static string BetterToString(this Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
            {
                // The offset from D0 gives the digit: D7 minus D0 is 7, which gives "7".
                return ((int)(key - Key.D0)).ToString();
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return ((int)(key - Key.NumPad0)).ToString();
            }

            return key == Key.Space ? " " : key.ToString();
        }
    }
}
