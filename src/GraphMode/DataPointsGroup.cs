/*
 * Bindable description of one plotted series: its time-based data points, a text label and a draw
 * color. All three are dependency properties, so XAML bindings and styles can set them.
 * DataPointsGroupCollection holds a set of these groups.
 */
using Galroza.Data.GraphTypes;
using System.Windows;
using System.Windows.Media;

namespace Galroza.GraphMode
{
    public class DataPointsGroup : FrameworkElement
    {
        /// <summary>
        /// Defaults to null. No collection is created per instance, so a consumer must assign one
        /// before adding points.
        /// </summary>
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register("Points", typeof(System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint>), typeof(DataPointsGroup), new PropertyMetadata(null));

        public System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint> Points
        {
            get { return (System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint>)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(DataPointsGroup), new PropertyMetadata(null));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// The default is new Color(), whose alpha and channels are all zero, so an unset group
        /// draws fully transparent.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(DataPointsGroup), new PropertyMetadata(new Color()));

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
    }
}
