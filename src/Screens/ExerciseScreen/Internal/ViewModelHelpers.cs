/*
 * Builds paired delegates that take a string step, parse it as an invariant-culture int and apply
 * it to a value read through a getter. The tester checks that the adjusted value stays within
 * inclusive bounds; the setter applies the step with no checks of its own.
 */
using System;
using System.Globalization;

namespace Galroza.Screens.ExerciseScreen.Internal
{
    public class ViewModelHelpers
    {
        internal static Func<string, bool> MakeBoundedIntTester(Func<int> valueGetter,
            int lowEnd, int highEnd)
        {
            return (param) =>
            {
                // A null or empty step is rejected before parsing; a non-numeric string would make
                // int.Parse throw.
                if (string.IsNullOrEmpty(param))
                {
                    return false;
                }

                int adjustment = int.Parse(param, CultureInfo.InvariantCulture);

                var currentValue = valueGetter();

                // A current value of -1 or below cannot be lowered further, whatever the bounds.
                if (currentValue <= -1 && adjustment < 0)
                {
                    return false;
                }

                // Both bounds are inclusive: with bounds 0 to 10 and current value 9, a step of
                // "1" passes and a step of "2" fails.
                return (currentValue + adjustment) >= lowEnd &&
                       (currentValue + adjustment) <= highEnd;
            };
        }

        /// <summary>
        /// Parses without an empty check and sets the sum without bounds, so callers should run the
        /// matching tester first.
        /// </summary>
        internal static Action<string> MakeBoundedIntSetter(Func<int> valueGetter, Action<int> valueSetter)
        {
            return (param) =>
            {
                int adjustment = int.Parse(param, CultureInfo.InvariantCulture);

                var currentValue = valueGetter();

                valueSetter(currentValue + adjustment);
            };
        }
    }
}
