/*
 * Button that flips a boolean on each click and mirrors it into DisplayStyle, choosing OnStyle
 * when the flag is true and OffStyle when it is false. Apart from the constructor and Loaded, the
 * ToggleValue change callback is the only place the style is recomputed from the flag. While
 * loaded, the control also listens for visibility changes and forces the flag back to false when
 * it becomes hidden, so it always reappears in the off state.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Controls
{
    /// <summary>
    /// Interaction logic for IconToggleButton.xaml
    /// </summary>
    public partial class IconToggleButton : Button
    {
        public static readonly DependencyProperty OffStyleProperty = DependencyProperty.Register("OffStyle", typeof(Style), typeof(IconToggleButton), new PropertyMetadata(null));

        public static readonly DependencyProperty OnStyleProperty = DependencyProperty.Register("OnStyle", typeof(Style), typeof(IconToggleButton), new PropertyMetadata(null));

        /// <summary>
        /// The change callback keeps DisplayStyle in step with every ToggleValue change, whether it
        /// comes from a click, a binding or the visibility reset.
        /// </summary>
        public static readonly DependencyProperty ToggleValueProperty = DependencyProperty.Register("ToggleValue", typeof(bool), typeof(IconToggleButton), new PropertyMetadata(false, (o, args) => ((IconToggleButton)o).SetDisplayStyle()));
        public static readonly DependencyProperty DisplayStyleProperty = DependencyProperty.Register("DisplayStyle", typeof(Style), typeof(IconToggleButton), new PropertyMetadata(null));
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(IconToggleButton), new PropertyMetadata(0.05));

        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(IconToggleButton), new PropertyMetadata(-0.05));


        public Style OffStyle
        {
            get { return (Style)GetValue(OffStyleProperty); }
            set { SetValue(OffStyleProperty, value); }
        }

        public Style OnStyle
        {
            get { return (Style)GetValue(OnStyleProperty); }
            set { SetValue(OnStyleProperty, value); }
        }


        public IconToggleButton()
        {
            InitializeComponent();
            // This runs before the consumer's markup assigns OnStyle or OffStyle, so it may pick
            // null. Changing those two properties later does not recompute DisplayStyle by itself.
            SetDisplayStyle();

            Loaded += (s, e) =>
            {
                // Recomputes once more after load, when styles set by the consumer are in place.
                // The visibility handler is attached here and removed on Unloaded, so each load
                // pairs with one subscription.
                SetDisplayStyle();
                IsVisibleChanged += OnIsVisibleChanged;
            };

            Click += (s, e) =>
            {
                ToggleValue = !ToggleValue;
            };

            Unloaded += (s, e) =>
            {
                IsVisibleChanged -= OnIsVisibleChanged;
            };
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Hiding resets the flag to false, which through the ToggleValue callback switches
            // DisplayStyle to OffStyle. Becoming visible again leaves the flag unchanged.
            if (!IsVisible)
            {
                ToggleValue = false;
            }
        }

        private void SetDisplayStyle()
        {
            DisplayStyle = (ToggleValue ? OnStyle : OffStyle);
        }

        public bool ToggleValue
        {
            get { return (bool)GetValue(ToggleValueProperty); }
            set { SetValue(ToggleValueProperty, value); }
        }


        public Style DisplayStyle
        {
            get { return (Style)GetValue(DisplayStyleProperty); }
            set { SetValue(DisplayStyleProperty, value); }
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }
    }
}
