/*
 * Maps an IconStatus value to one of six FrameworkElement properties set on the converter, for
 * bindings in one direction. Each enum member has its own property, and values outside the named
 * members fall back to UnknownValue. ConvertBack throws, so the converter cannot carry a value
 * back to the source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Galroza.Infrastructure;

namespace Galroza.Controls.StatusIcon
{
    public class IconStatusToPathConverter : IValueConverter
    {
        public FrameworkElement WorkingAsExpectedValue { get; set; }
        public FrameworkElement WarningValue { get; set; }
        public FrameworkElement ErrorValue { get; set; }
        public FrameworkElement ConnectingValue { get; set; }
        public FrameworkElement NotInUseValue { get; set; }
        public FrameworkElement UnknownValue { get; set; }
        /// <summary>
        /// A property left unset makes the binding receive null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IconStatus)
            {
                var status = (IconStatus)value;
                FrameworkElement returnResult;

                switch (status)
                {
                    case IconStatus.WorkingAsExpected:
                        returnResult = WorkingAsExpectedValue;
                        break;
                    case IconStatus.Warning:
                        returnResult = WarningValue;
                        break;
                    case IconStatus.Connecting:
                        returnResult = ConnectingValue;
                        break;
                    case IconStatus.Error:
                        returnResult = ErrorValue;
                        break;
                    case IconStatus.NotInUse:
                        returnResult = NotInUseValue;
                        break;
                    case IconStatus.Unknown:
                        returnResult = UnknownValue;
                        break;
                    // An undefined value such as (IconStatus)99 lands here and shows the unknown
                    // element.
                    default:
                        returnResult = UnknownValue;
                        break;
                }
                return returnResult;
            }
            else
            {
                // Input that is not an IconStatus, null included, yields ConnectingValue rather
                // than UnknownValue.
                return ConnectingValue;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
