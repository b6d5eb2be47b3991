/*
 * Builds a one-line text description of a metronome line for a multi-binding, using three values:
 * an Orientation, a bool adjustable flag and a decimal maximum in inches. The two flags choose
 * which end is labelled 0 and which is labelled the maximum.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    public class MetronomeDescriptionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var length = values.Length;
            // If fewer than three values are bound, the result is "Unknown". The casts below
            // assume the first three values have exactly these types.
            if (length < 3)
            {
                return "Unknown";
            }

            var orientation = (Orientation) values[0];
            var isAdjustable = (bool) values[1];
            var metronomeMax = (decimal) values[2]; //in inches

            string fromDirection;
            string toDirection;

            if (orientation == Orientation.Horizontal)
            {
                if (isAdjustable)
                {
                    fromDirection = "right";
                    toDirection = "left";
                }
                else
                {
                    fromDirection = "left";
                    toDirection = "right";
                }
            }
            else
            {
                if (isAdjustable)
                {
                    fromDirection = "bottom";
                    toDirection = "top";
                }
                else
                {
                    fromDirection = "top";
                    toDirection = "bottom";
                }
            }
            // Example: Vertical, adjustable and 12 give: Vertical line going from 0" (bottom) to
            // 12" (top). Setting the adjustable flag swaps the ends, so the non-adjustable case
            // runs top to bottom.
            return $"{orientation} line going from 0\" ({fromDirection}) to {metronomeMax}\" ({toDirection})";
        }

        /// <summary>
        /// Conversion is one-way only, and ConvertBack always throws NotSupportedException.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
