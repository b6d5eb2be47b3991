/*
 * A stack panel with a status title and a details content area. It watches the details area's
 * Content. When the content changes, it moves its Loaded handler to the new element. Once that
 * element has loaded, it binds the title text block to a StatusTitle attached value from the
 * loaded content. Cancel is a bubbling routed event re-raised from an internal handler, and
 * DetailsVisible is a plain bool property for the markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galroza.Util;
using Galroza.Util.Wpf;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Controls.HardwareStatus
{
    /// <summary>
    /// Interaction logic for CombinedStatusBox.xaml
    /// </summary>
    public partial class CombinedStatusBox : StackPanel
    {
        public static readonly DependencyProperty DetailsVisibleProperty =
            DependencyProperty.Register("DetailsVisible", typeof(bool), typeof(CombinedStatusBox),
                new PropertyMetadata(false));

        /// <summary>
        /// Bubble routing lets any ancestor element handle Cancel through AddHandler, not only
        /// direct subscribers.
        /// </summary>
        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent(nameof(Cancel),
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CombinedStatusBox));

        /// <summary>
        /// Attached, so details content can declare its own title on its elements. The value is
        /// picked up through SelfReference.TraverseAndBind once that content has loaded.
        /// </summary>
        public static readonly DependencyProperty StatusTitleProperty =
            DependencyProperty.RegisterAttached("StatusTitle", typeof(string), typeof(CombinedStatusBox),
                new PropertyMetadata(default(string)));

        public static void SetStatusTitle(DependencyObject element, string value)
        {
            element.SetValue(StatusTitleProperty, value);
        }

        public static string GetStatusTitle(DependencyObject element)
        {
            return (string) element.GetValue(StatusTitleProperty);
        }

        private object _currentContents;

        public CombinedStatusBox()
        {
            InitializeComponent();

            DependencyPropertyListening.AddValueChangedListener(StatusDetailsContents,
                ContentControl.ContentProperty, HandleContentsChanged);
        }

        private void HandleContentsChanged(object sender, EventArgs e)
        {
            // Detaching from the old content first means a replaced element no longer triggers a
            // rebind, and this handler no longer holds a reference to it.
            if (_currentContents is FrameworkElement previousFrameworkElement)
                previousFrameworkElement.Loaded -= HandleContentLoaded;

            _currentContents = StatusDetailsContents.Content;

            if (_currentContents is FrameworkElement frameworkElement)
                frameworkElement.Loaded += HandleContentLoaded;
        }

        private void HandleContentLoaded(object sender, RoutedEventArgs e)
        {
            // This runs after Loaded, so the content's element tree exists. The last argument is
            // null when the content is not a FrameworkElement.
            SelfReference.TraverseAndBind(StatusTitleTextBlock, TextBlock.TextProperty, StatusTitleProperty, "",
                StatusDetailsContents.Content as FrameworkElement);
        }

        public bool DetailsVisible
        {
            get => (bool) GetValue(DetailsVisibleProperty);
            set => SetValue(DetailsVisibleProperty, value);
        }

        public event RoutedEventHandler Cancel
        {
            add => AddHandler(CancelEvent, value);
            remove => RemoveHandler(CancelEvent, value);
        }

        /// <summary>
        /// Raises a fresh Cancel from this control, so outer handlers receive the box's own event
        /// rather than the inner one that triggered it.
        /// </summary>
        private void HandleCancel(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(CancelEvent));
    }
}
