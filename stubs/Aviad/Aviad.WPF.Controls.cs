// Stands in for Aviad.WPF.Controls: the AutoCompleteTextBox, a text box that offers the items of its
// ItemsSource in a drop-down list below it while it has the keyboard focus.

using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Aviad.WPF.Controls
{
    public class AutoCompleteTextBox : TextBox
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(AutoCompleteTextBox),
            new PropertyMetadata(null, (d, e) => ((AutoCompleteTextBox) d).OnItemsSourceChanged()));

        private readonly Popup _popup;
        private readonly ListBox _suggestions;

        public AutoCompleteTextBox()
        {
            _suggestions = new ListBox();
            _suggestions.PreviewMouseLeftButtonUp += (s, e) => Choose(_suggestions.SelectedItem);
            _popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = _suggestions
            };
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable) GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private void OnItemsSourceChanged()
        {
            _suggestions.ItemsSource = ItemsSource;
            UpdatePopup();
        }

        private void UpdatePopup()
        {
            _popup.MinWidth = ActualWidth;
            _popup.IsOpen = IsKeyboardFocusWithin && ItemsSource != null && ItemsSource.Cast<object>().Any();
        }

        private void Choose(object item)
        {
            if (item == null)
                return;

            Text = item.ToString();
            CaretIndex = Text.Length;
            _popup.IsOpen = false;
            Focus();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            UpdatePopup();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (!_popup.IsKeyboardFocusWithin)
                _popup.IsOpen = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (_popup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Down:
                        _suggestions.SelectedIndex = (_suggestions.SelectedIndex + 1) % _suggestions.Items.Count;
                        e.Handled = true;
                        return;
                    case Key.Up:
                        _suggestions.SelectedIndex = _suggestions.SelectedIndex <= 0
                            ? _suggestions.Items.Count - 1
                            : _suggestions.SelectedIndex - 1;
                        e.Handled = true;
                        return;
                    case Key.Enter when _suggestions.SelectedItem != null:
                        Choose(_suggestions.SelectedItem);
                        e.Handled = true;
                        return;
                    case Key.Escape:
                        _popup.IsOpen = false;
                        e.Handled = true;
                        return;
                }
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
