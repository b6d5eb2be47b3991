// Stands in for WPFControls.Layout (the BusyIndicator): its content, covered by BusyContent and
// kept from input while IsBusy.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace WPFControls.Layout.BusyIndicator
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            nameof(BusyContent), typeof(object), typeof(BusyIndicator), new PropertyMetadata(null));

        public BusyIndicator()
        {
            Template = BuildTemplate();
        }

        public bool IsBusy
        {
            get => (bool) GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }

        private static ControlTemplate BuildTemplate()
        {
            var busyVisibility = new Binding(nameof(IsBusy))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            };

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(IsBusy))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new InverseBooleanConverter()
            });

            var busyText = new FrameworkElementFactory(typeof(ContentPresenter));
            busyText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busyText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            busyText.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(BusyContent))
            {
                RelativeSource = RelativeSource.TemplatedParent
            });

            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            overlay.SetBinding(UIElement.VisibilityProperty, busyVisibility);
            overlay.AppendChild(busyText);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);

            return new ControlTemplate(typeof(BusyIndicator)) { VisualTree = root };
        }

        private sealed class InverseBooleanConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(value is bool b && b);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(value is bool b && b);
            }
        }
    }
}
