/*
 * Multi-binding converter that picks one of two brushes for a start or end position. It reads the
 * start and end positions as nullable decimals and two flags, asks IsConcentric for a direction,
 * and returns the concentric or eccentric brush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Galroza.Model.Wpf;

namespace Galroza.Screens.ExerciseScreen.Converters
{
    public class EndpointBackgroundConverter : IMultiValueConverter
    {
        public readonly Brush ConcentricBrush = new SolidColorBrush(GalrozaColors.Concentric);
        public readonly Brush EccentricBrush = new SolidColorBrush(GalrozaColors.Eccentric);

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An "as" cast, so a value that is not a decimal becomes null instead of throwing.
            decimal? startPosition = values[0] as decimal?;
            decimal? endPosition = values[1] as decimal?;
            // Pattern matching makes a missing or non-bool value count as false.
            bool showColors = values[2] is bool b1 && b1;
            bool reverseColors = values[3] is bool b2 && b2;

            var isConcentric = IsConcentric(startPosition, endPosition, showColors, reverseColors);

            if (!isConcentric)
            {
                return this.EccentricBrush;
            }

            return this.ConcentricBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static bool IsConcentric(decimal? startPosition, decimal? endPosition, bool positiveIsConcentric, bool isStart)
        {
            // The third value chooses the direction. When it is true, start <= end counts as
            // concentric; when it is false, start >= end does. Equal positions match either way.
            // If either position is missing, the result is concentric before the flip.
            var isConcentric = startPosition.HasValue && endPosition.HasValue ? (positiveIsConcentric && startPosition.Value <= endPosition.Value) || (!positiveIsConcentric && startPosition.Value >= endPosition.Value) : true;

            // The fourth value inverts the answer, so with positions 2 and 5, third true and
            // fourth false, the result is eccentric.
            return isStart ? isConcentric : !isConcentric;
        }
    }
}
