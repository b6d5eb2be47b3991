/*
 * A user control that shows why local sign-up is unavailable and turns its two button clicks into
 * Cancel and Retry routed events. Reason is a dependency property that a host sets to show the
 * cause. HandleCancel and HandleRetry only re-raise their clicks as these events, so ancestors
 * such as the shell react to them without a reference to this control.
 */
namespace Galroza.Screens.MainShell
{
    using Galroza.Infrastructure;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LocalSignUpDisabledBox.xaml
    /// </summary>
    public partial class LocalSignUpDisabledBox : UserControl
    {
        
        public LocalSignUpDisabledBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Until a host sets it, Reason holds default(SignupDisabledReason), the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty ReasonProperty = DependencyProperty.Register(
            "Reason", typeof(SignupDisabledReason), typeof(LocalSignUpDisabledBox), new PropertyMetadata(default(SignupDisabledReason)));
        
        public SignupDisabledReason Reason
        {
            get => (SignupDisabledReason) GetValue(ReasonProperty);
            set => SetValue(ReasonProperty, value);
        }

        public event RoutedEventHandler Cancel
        {
            add => AddHandler(CancelEvent, value);
            remove => RemoveHandler(CancelEvent, value);
        }

        /// <summary>
        /// Bubble routing sends the event up the element tree from this control, so a handler on
        /// any ancestor receives it.
        /// </summary>
        public static readonly RoutedEvent CancelEvent =
            EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                typeof(LocalSignUpDisabledBox));

        private void HandleCancel(object sender, RoutedEventArgs e)
        {
            // The args carry no source, so RaiseEvent sets this control as the event's source.
            RaiseEvent(new RoutedEventArgs(CancelEvent));
        }

        public event RoutedEventHandler Retry
        {
            add => AddHandler(RetryEvent, value);
            remove => RemoveHandler(RetryEvent, value);
        }

        public static readonly RoutedEvent RetryEvent =
            EventManager.RegisterRoutedEvent("Retry", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                typeof(LocalSignUpDisabledBox));

        private void HandleRetry(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(RetryEvent));
        }
    }
}
