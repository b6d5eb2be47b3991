/*
 * Multi-binding converter that colours a difference value as higher, lower, same or default. It
 * expects the value and four bool flags in fixed positions, plus an optional fifth brush that
 * replaces DefaultBrush. Any unset input gives DefaultBrush. Otherwise the flags decide whether a
 * coloured brush applies at all before the sign of the value is checked.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Galroza.Screens.ExerciseScreen.Converters
{
    [ValueConversion(typeof (double), typeof (Brush))]
    public class ExerciseDetailBrushConverter : IMultiValueConverter
    {
        public Brush HigherBrush { get; set; }
        public Brush LowerBrush { get; set; }
        public Brush SameBrush { get; set; }
        public Brush DefaultBrush { get; set; }
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings that have not resolved yet report UnsetValue, which the hard casts below
            // could not convert.
            if (values.Any(v => v == DependencyProperty.UnsetValue)) return DefaultBrush;

            var value = (double?) values[0];
            var returnPositivesAsHigher = (bool) values[1];
            var listGainMode = (bool) values[2];
            var pointIsInFuture = (bool) values[3];

            var showBrushForHigherLowerFlagToFalse = (bool) values[4];

            // The sixth binding is optional; when it is absent or not a Brush, the converter's own
            // DefaultBrush is used.
            var defaultToUse = values.Length > 5 ? values[5] as Brush : null;

            defaultToUse = defaultToUse ?? this.DefaultBrush;

            // The sign test flips with the second flag. For a null value both comparisons are
            // false, so higherDetected is false.
            var higherDetected = (returnPositivesAsHigher ? value >= 0 : value <= 0);

            // A coloured brush needs list gain mode and a value. It also needs either a point in
            // the future, or the fifth flag set together with a detected "higher". With value -3,
            // first flag true and point in future, higherDetected is false and LowerBrush is
            // returned.
            if (!listGainMode || (!pointIsInFuture && !(showBrushForHigherLowerFlagToFalse && higherDetected)) || !value.HasValue)
            {
                return defaultToUse;
            }

            if (!(values[0] is double))
            {
                return this.SameBrush;
            }

            // Values within 0.0001 of zero count as unchanged.
            if (Math.Abs(value.Value) < 0.0001)
            {
                return this.SameBrush;
            }

            if (!higherDetected)
            {
                return this.LowerBrush;
            }

            return this.HigherBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
