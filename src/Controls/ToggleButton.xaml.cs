/*
 * Button that flips a boolean on each click and shows OnContent or OffContent through
 * DisplayContent to match it. It derives from Button, so its only state is ToggleValue. Like
 * IconToggleButton, it recomputes on construction, on load and on each ToggleValue change. While
 * loaded, it resets the flag to false whenever it becomes hidden.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Controls
{
    /// <summary>
    /// Interaction logic for ToggleButton.xaml
    /// </summary>
    public partial class ToggleButton : Button
    {
        public static readonly DependencyProperty DisplayContentProperty = DependencyProperty.Register("DisplayContent", typeof(object), typeof(ToggleButton), new PropertyMetadata(null));

        public static readonly DependencyProperty OnContentProperty = DependencyProperty.Register("OnContent", typeof(object), typeof(ToggleButton), new PropertyMetadata(null));

        public static readonly DependencyProperty OffContentProperty = DependencyProperty.Register("OffContent", typeof(object), typeof(ToggleButton), new PropertyMetadata(null));

        /// <summary>
        /// The change callback is what keeps DisplayContent in step. Changing OnContent or
        /// OffContent alone leaves DisplayContent as it was until the flag changes or the control
        /// loads again.
        /// </summary>
        public static readonly DependencyProperty ToggleValueProperty = DependencyProperty.Register("ToggleValue", typeof(bool), typeof(ToggleButton), new PropertyMetadata(false, (o, args) => ((ToggleButton)o).SetDisplayContent()));

        public object DisplayContent
        {
            get { return GetValue(DisplayContentProperty); }
            set { SetValue(DisplayContentProperty, value); }
        }

        public object OnContent
        {
            get { return GetValue(OnContentProperty); }
            set { SetValue(OnContentProperty, value); }
        }

        public object OffContent
        {
            get { return GetValue(OffContentProperty); }
            set { SetValue(OffContentProperty, value); }
        }

        public ToggleButton()
        {
            InitializeComponent();
            SetDisplayContent();

            Loaded += (s, e) =>
            {
                // Runs again after load, once content set by the consumer's markup is in place.
                // The visibility handler added here is removed on Unloaded.
                SetDisplayContent();
                IsVisibleChanged += OnIsVisibleChanged;
            };

            Unloaded += (s, e) =>
            {
                IsVisibleChanged -= OnIsVisibleChanged;
            };

            Click += (s, e) =>
            {
                ToggleValue = !ToggleValue;
            };
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Hiding resets the flag, which through the callback switches DisplayContent back to
            // OffContent.
            if (!IsVisible)
            {
                ToggleValue = false;
            }
        }

        private void SetDisplayContent()
        {
            DisplayContent = (ToggleValue ? OnContent : OffContent);
        }

        public bool ToggleValue
        {
            get { return (bool)GetValue(ToggleValueProperty); }
            set { SetValue(ToggleValueProperty, value); }
        }
    }
}
