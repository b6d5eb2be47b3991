/*
 * One-way binding converter that turns a zero-based int step index into a one-based label. Any
 * other value, including null, becomes an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Galroza.Controls.HardwareStatus
{
    public class StepNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int stepIndex;
            if (value is int)
                stepIndex = (int) value;
            else return "";

            // For example, index 0 gives "Step 1:" and index 2 gives "Step 3:".
            return $"Step {stepIndex + 1}:";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
