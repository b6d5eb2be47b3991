/*
 * Converts a bool, or several, to one of two configurable visibilities, Visible and Collapsed by
 * default. A single value counts as true only when it is a boxed true, so null or a non-bool gives
 * FalseValue. The multi-value form gives TrueValue only when every value is true, and only the
 * single-value form converts back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Galroza.UI.Converters
{
    public class BoolToVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public Visibility TrueValue { get; set; } = Visibility.Visible;

        public Visibility FalseValue { get; set; } = Visibility.Collapsed;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == TrueValue;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values != null && values.All(v => v is true) ? TrueValue : FalseValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
