/*
 * Multi-binding converter that picks a row style from the current movement mode. Automatic and
 * static modes get their own style only once both a start and an end position are set. Anything
 * else falls back to DefaultStyle.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;

namespace Galroza.Screens.ExerciseScreen.Converters
{
    public class ProtocolTableStyleConverter : IMultiValueConverter
    {
        public Style DefaultStyle { get; set; }
        public Style AutomaticStyle { get; set; }
        public Style StaticStyle { get; set; }
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The second binding is only checked for being resolved; its value is never read.
            if (values.Length < 2 || values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue ||
                values[0] == null)
            {
                return this.DefaultStyle;
            }

            var mode = (IMovementMode) values[0];

            switch (mode)
            {
                // Both positions must be non-null; a mode with no Data also falls to DefaultStyle
                // through the null-conditional.
                case AutomaticMode automaticMode:
                    return automaticMode.Data?.StartPosition != null && automaticMode.Data?.EndPosition != null ? this.AutomaticStyle : this.DefaultStyle;
                case StaticMode staticMode:
                    return staticMode.Data?.StartPosition != null && staticMode.Data?.EndPosition != null ? this.StaticStyle : this.DefaultStyle;
                default:
                    return this.DefaultStyle;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
