/*
 * Maps a LicenseValidity value to one of three brushes, for one-way bindings that color license
 * state. Any value that is not a LicenseValidity, including null, gets the invalid brush, and
 * converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Galroza.Services.Licensing.Converters
{
    public class ValidityToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Brushes can be set from outside but only read inside Convert; a brush left unset comes
        /// back as null.
        /// </summary>
        public Brush ValidBrush { private get; set; }
        public Brush GracePeriodBrush { private get; set; }
        public Brush InvalidBrush { private get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is LicenseValidity))
            {
                return InvalidBrush;
            }

            var updateReason = (LicenseValidity) value;
            switch (updateReason)
            {
                case LicenseValidity.Valid:
                    return ValidBrush;
                case LicenseValidity.GracePeriod:
                    return GracePeriodBrush;
                case LicenseValidity.Invalid:
                    return InvalidBrush;
                default:
                    return InvalidBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
