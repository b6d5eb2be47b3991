/*
 * Multi-binding converter that turns a movement speed and a start/end range into a text label
 * giving seconds per side. It expects six values: maximum speed, start position, end position,
 * maximum and minimum potential, and the speed to evaluate. An unset input, a missing position or
 * an impossible time all give an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Galroza.Model;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Screens.ExerciseScreen.Converters
{
    public class SpeedToSecondsPerSideConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Any(v => v == DependencyProperty.UnsetValue))
                return "";

            var maximumSpeed = (MovementSpeed)values[0];
            var startPosition = (decimal?) values[1];
            var endPosition = (decimal?) values[2];
            var maximumPotential = (decimal) values[3];
            var minimumPotential = (decimal) values[4];
            var speedToCalculateFor = (MovementSpeed) values[5];

            if ((!startPosition.HasValue || !endPosition.HasValue))
            return "";

                // Only the distance matters, so the direction between the two points does not
                // change the time.
                var distanceBetweenPoints = Math.Abs((startPosition.Value - endPosition.Value));

                var (possible, resultTime) =
                    distanceBetweenPoints.CalculateTimeForSpeed(
                        maximumPotential,
                        minimumPotential,
                        speedToCalculateFor.InchesPerSecond,
                        maximumSpeed.InchesPerSecond);


                if (!possible)
                    return "";

                // The time is shortened by this amount to test whether the speed needed for a
                // slightly faster run would pass the maximum.
                decimal StockMax = new decimal(0.1);

                var neededSpeed = distanceBetweenPoints.CalculateNecessarySpeed(maximumPotential,
                    minimumPotential,
                    speedToCalculateFor.InchesPerSecond,
                    resultTime - StockMax);


                // Adds a second line reading "Max" when no needed speed comes back or it exceeds
                // MaxInchesPerSecond.
                var addMax = !neededSpeed.HasValue || neededSpeed.Value > maximumSpeed.MaxInchesPerSecond ? "\nMax" : "";
                    // The custom format drops the leading zero and trailing zeros, so 1.234 shows
                    // as "1.23 secs" and 0.5 as ".5 secs".
                    return
                        $"{resultTime:#.##} secs{addMax}";
            }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
