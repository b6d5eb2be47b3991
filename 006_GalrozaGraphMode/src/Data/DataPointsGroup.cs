using Galroza.Data.GraphTypes;
using System.Windows;
using System.Windows.Media;
using DependencyProperties = System.Windows.DependencyProperty;
using PropertyMetadata = System.Windows.PropertyMetadata;

namespace Galroza.GraphMode
{
    public class DataPointsGroup : FrameworkElement
    {
        public static readonly DependencyProperty PointsProperty = DependencyProperties.Register("Points", typeof(System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint>), typeof(DataPointsGroup), new PropertyMetadata(null));

        public System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint> Points
        {
            get { return (System.Collections.ObjectModel.ObservableCollection<TimeSpanDataPoint>)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperties.Register("Label", typeof(string), typeof(DataPointsGroup), new PropertyMetadata(null));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty ColorProperty = DependencyProperties.Register("Color", typeof(Color), typeof(DataPointsGroup), new PropertyMetadata(new Color()));

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
    }
}
