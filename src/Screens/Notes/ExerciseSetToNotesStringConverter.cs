/*
 * Formats an ExerciseSet for display as two lines: its exercise date and time, then its protocol
 * line. The single-value and multi-value conversions share one formatter; the multi-value form
 * reads the set from the first bound value and ignores any others. Converting back in either form
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Galroza.Data.Domain;

namespace Galroza.Screens.Notes
{
    public class ExerciseSetToNotesStringConverter : IMultiValueConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SetToNotesString((ExerciseSet)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return SetToNotesString((ExerciseSet)values[0]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string SetToNotesString(ExerciseSet set)
        {
            // The interpolated date format uses the current thread culture, not the culture
            // argument, so the AM/PM designator follows the thread's settings.
            return $"{set.ExerciseDate:MM/dd/yy h:mm tt}\n{set.ProtocolLine}";
        }
    }
}
