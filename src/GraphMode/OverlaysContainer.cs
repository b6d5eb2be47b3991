using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.GraphMode
{
    /// <summary>
    /// Grid whose Children mirror the UIElements in Items. Children are kept in step only through
    /// Add, Remove, Replace and Reset events on the bound collection.
    /// </summary>
    public class OverlaysContainer : Grid
    {
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items",
            typeof(ObservableCollection<UIElement>), typeof(OverlaysContainer), new PropertyMetadata(null, ItemsProperty_Changed));

        // Handle the "Items" property being changed
        private static void ItemsProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((OverlaysContainer)d).OnItemsChanged((ObservableCollection<UIElement>)e.OldValue,
                                            (ObservableCollection<UIElement>)e.NewValue);
        }

        // Return or set the Items-collection of the panel.
        public ObservableCollection<UIElement> Items
        {
            get
            {
                return (ObservableCollection<UIElement>)GetValue(ItemsProperty);
            }
            set
            {
                SetValue(ItemsProperty, value);
            }
        }

        // Respond to a change in the Items-property.
        private void OnItemsChanged(ObservableCollection<UIElement> oldValue,
                                            ObservableCollection<UIElement> newValue)
        {
            // If we have an old observable collection, remove the event handler
            // and all our child controls.
            if (oldValue != null)
            {
                // Unhook before clearing so the old collection can no longer push elements into
                // this panel. Clear also drops any children added outside Items.
                oldValue.CollectionChanged -= OnPartCollectionChanged;
                Children.Clear();
            }
            // If we have a new observable collection, add our event handler
            // and the collection's items as our panel's children.
            if (newValue != null)
            {
                newValue.CollectionChanged += OnPartCollectionChanged;
                foreach (UIElement element in newValue)
                {
                    Children.Add(element);
                }
            }
        }

        // Respond to a change in the observable collection of the Items-list.
        private void OnPartCollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // If items have been added to the collection
                // add them to the panel
                case NotifyCollectionChangedAction.Add:
                    // New elements are always appended at the end of Children, whatever
                    // NewStartingIndex says.
                    foreach (UIElement element in e.NewItems)
                    {
                        Children.Add(element);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (UIElement element in e.OldItems)
                    {
                        Children.Remove(element);
                    }
                    break;

                // The old elements are removed and the new ones appended at the end, so a replaced
                // item does not keep its position among the children.
                case NotifyCollectionChangedAction.Replace:
                    foreach (UIElement element in e.OldItems)
                    {
                        Children.Remove(element);
                    }
                    foreach (UIElement element in e.NewItems)
                    {
                        Children.Add(element);
                    }
                    break;

                // Reset only clears the panel. Elements still in the collection are not read back
                // in.
                case NotifyCollectionChangedAction.Reset:
                    // If the entire list is cleared out
                    // clear our panel
                    Children.Clear();
                    break;
            }
        }
    }
}
