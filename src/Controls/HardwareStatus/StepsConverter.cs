/*
 * Converts a step list into TrueValue when it holds more than one string and into FalseValue
 * otherwise, and it supports one-way bindings only.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;

namespace Galroza.Controls.HardwareStatus
{
    public class StepsConverter : IValueConverter
    {
        public object? TrueValue { get; set; }
        public object? FalseValue { get; set; }


        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ObservableCollection<string> steps)
            {
                // Example: an empty list or a list with one step gives FalseValue, and two steps
                // give TrueValue.
                if (steps.Count <= 1)
                {
                    return FalseValue;
                }

                return TrueValue;
            }

            // Null, or any value that is not an ObservableCollection<string>, also gives
            // FalseValue.
            return FalseValue;
        }

        [SuppressMessage("minor_code_smell", "S112:General exceptions should never be thrown", Justification = "This code will never run")]
        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
