/*
 * Multi-binding converter that marks a force reading as correct or incorrect by comparing it with
 * the previous reading against the exercise's expected force direction. It expects two ints, an
 * ExerciseConfiguration and a bool that hides the check.
 */
using System;

using System.Globalization;

using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using Galroza.Data.Domain;


namespace Galroza.Screens.ExerciseScreen.Converters
{
    public class ForceBackgroundConverter : IMultiValueConverter
    {
        public Brush CorrectBrush { get; set; }
        public Brush IncorrectBrush { get; set; }
        public object Convert(
            object[] values,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // Unresolved bindings fall back to the correct brush, so nothing shows as an error
            // before data arrives.
            if (values.Any(v => v == DependencyProperty.UnsetValue))
                return this.CorrectBrush;

            var actualReading = (int) values[0];
            var lastReading = (int)values[1];
            var exercise = (ExerciseConfiguration) values[2];
            var hideBrush = (bool) values[3];

            if (hideBrush)
            {
                return this.CorrectBrush;
            }

            // With no exercise configuration, positive force is assumed.
            var forceShouldBePositive = exercise?.ForceShouldBePositive() ?? true;

            // Strictly greater, so equal readings count as not higher and are correct only when
            // force should not be positive. For example, 50 after 40 with positive expected is
            // correct, and 40 after 40 is not.
            var higherForce = actualReading - lastReading > 0;

            var correctBrushToUse = higherForce && forceShouldBePositive ||
                                    !higherForce && !forceShouldBePositive;

            if (!correctBrushToUse)
                return this.IncorrectBrush;

            return this.CorrectBrush;
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
