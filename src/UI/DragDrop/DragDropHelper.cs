/*
 * Lets the items of a list be reordered by drag and drop, turned on per ItemsControl through the
 * IsReorderable attached property. A mouse press stores the start point in a static field. A later
 * move with the left button held, beyond the system drag distance, starts dragging the item under
 * the pointer. The drop then moves that same item object within the control's ItemsSource list.
 * Both routed events are raised on the ItemsControl, before dragging and before dropping.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galroza.UI.DragDrop
{
    /// <summary>
    ///     Reorders the items of an ItemsControl by dragging them. Before a drag starts the item is offered through
    ///     CanDragThisItem (its data under "DragDropItemsControl"), and before it is dropped the place is offered through
    ///     CanDropHere; a handler that clears CanDrag or CanDrop stops it.
    /// </summary>
    public delegate void CanDragThisItemEventHandler(object sender, CanDragThisItemEventArgs args);

    public delegate void CanDropHereEventHandler(object sender, CanDropHereEventArgs args);

    public static class DragDropHelper
    {
        /// <summary>
        /// Format under which the dragged item is stored; HandleDrop reads it back, so drag data
        /// without it is ignored.
        /// </summary>
        private const string DataFormat = "DragDropItemsControl";
        /// <summary>
        /// Shared by every reorderable control; set on each left-button press and read by the mouse
        /// moves that follow.
        /// </summary>
        private static Point _dragStart;

        /// <summary>
        /// The events bubble, so a handler on the control or on any ancestor sees them.
        /// </summary>
        public static readonly RoutedEvent CanDragThisItemEvent = EventManager.RegisterRoutedEvent(
            "CanDragThisItem", RoutingStrategy.Bubble, typeof(CanDragThisItemEventHandler), typeof(DragDropHelper));

        public static readonly RoutedEvent CanDropHereEvent = EventManager.RegisterRoutedEvent(
            "CanDropHere", RoutingStrategy.Bubble, typeof(CanDropHereEventHandler), typeof(DragDropHelper));

        /// <summary>
        /// Elements that are not UIElements are skipped without an error, here and in the other add
        /// and remove helpers.
        /// </summary>
        public static void AddCanDragThisItemHandler(DependencyObject element, CanDragThisItemEventHandler handler)
        {
            (element as UIElement)?.AddHandler(CanDragThisItemEvent, handler);
        }

        public static void RemoveCanDragThisItemHandler(DependencyObject element, CanDragThisItemEventHandler handler)
        {
            (element as UIElement)?.RemoveHandler(CanDragThisItemEvent, handler);
        }

        public static void AddCanDropHereHandler(DependencyObject element, CanDropHereEventHandler handler)
        {
            (element as UIElement)?.AddHandler(CanDropHereEvent, handler);
        }

        public static void RemoveCanDropHereHandler(DependencyObject element, CanDropHereEventHandler handler)
        {
            (element as UIElement)?.RemoveHandler(CanDropHereEvent, handler);
        }

        public static readonly DependencyProperty IsReorderableProperty = DependencyProperty.RegisterAttached(
            "IsReorderable", typeof(bool), typeof(DragDropHelper), new PropertyMetadata(false, IsReorderableChanged));

        public static bool GetIsReorderable(DependencyObject element)
        {
            return (bool)element.GetValue(IsReorderableProperty);
        }

        public static void SetIsReorderable(DependencyObject element, bool value)
        {
            element.SetValue(IsReorderableProperty, value);
        }

        private static void IsReorderableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ItemsControl itemsControl))
            {
                return;
            }

            // AllowDrop follows the flag, so the control accepts drops only while reorderable.
            itemsControl.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                // Preview events tunnel, so the control sees the press and the moves before any
                // item inside can handle them.
                itemsControl.PreviewMouseLeftButtonDown += HandleMouseDown;
                itemsControl.PreviewMouseMove += HandleMouseMove;
                itemsControl.Drop += HandleDrop;
            }
            else
            {
                // Turning the flag off unhooks the same static handlers, so switching it on and
                // off does not stack subscriptions.
                itemsControl.PreviewMouseLeftButtonDown -= HandleMouseDown;
                itemsControl.PreviewMouseMove -= HandleMouseMove;
                itemsControl.Drop -= HandleDrop;
            }
        }

        private static void HandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Position relative to the root (null), matching how HandleMouseMove measures its
            // positions.
            _dragStart = e.GetPosition(null);
        }

        private static void HandleMouseMove(object sender, MouseEventArgs e)
        {
            var itemsControl = (ItemsControl)sender;
            var distance = _dragStart - e.GetPosition(null);
            // Needs the left button held and a move of at least the system drag distance on one
            // axis; with a 4-pixel minimum, a 3-pixel move in both directions starts nothing.
            if (e.LeftButton != MouseButtonState.Pressed
                || (System.Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance
                    && System.Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }

            // Moving over empty space in the control, away from any item, starts no drag.
            var container = ContainerUnder(itemsControl, e.OriginalSource as DependencyObject);
            if (container == null)
            {
                return;
            }

            // The data object holds the item itself, not its container, so the drop can find it in
            // the source list.
            var data = new DataObject(DataFormat, itemsControl.ItemContainerGenerator.ItemFromContainer(container));
            var canDrag = new CanDragThisItemEventArgs(data);
            itemsControl.RaiseEvent(canDrag);
            if (canDrag.CanDrag)
            {
                // Only a move is offered as the drag effect.
                System.Windows.DragDrop.DoDragDrop(itemsControl, data, DragDropEffects.Move);
            }
        }

        private static void HandleDrop(object sender, DragEventArgs e)
        {
            var itemsControl = (ItemsControl)sender;
            var item = e.Data.GetData(DataFormat);
            // Reorders only within a list ItemsSource, and only for an item already in that list.
            if (!(itemsControl.ItemsSource is IList items) || item == null || !items.Contains(item))
            {
                return;
            }

            var target = ContainerUnder(itemsControl, e.OriginalSource as DependencyObject);
            // Dropping away from any item targets Items.Count, the end of the list.
            var index = target == null ? itemsControl.Items.Count : itemsControl.ItemContainerGenerator.IndexFromContainer(target);
            // Handlers see the control's Items and the target index before anything moves.
            var canDrop = new CanDropHereEventArgs(itemsControl.Items, index);
            itemsControl.RaiseEvent(canDrop);
            if (!canDrop.CanDrop)
            {
                return;
            }

            var oldIndex = items.IndexOf(item);
            // Clamps to the last index. With 5 items, a drop on empty space gives index 5 and
            // newIndex 4. Dropping the item at 1 onto the item at 3 gives newIndex 3, so after the
            // removal it lands just after the item that was at 3.
            var newIndex = System.Math.Min(index, items.Count - 1);
            if (oldIndex == newIndex)
            {
                return;
            }

            // Removed before inserting, so newIndex counts positions in the list without the item;
            // an ObservableCollection reports this as a remove and then an add.
            items.RemoveAt(oldIndex);
            items.Insert(newIndex, item);
            // Marked handled only when the list changed; a veto or an unchanged position leaves
            // the event unhandled.
            e.Handled = true;
        }

        private static DependencyObject ContainerUnder(ItemsControl itemsControl, DependencyObject element)
        {
            while (element != null && element != itemsControl)
            {
                // IndexFromContainer returns -1 for elements that are not item containers of this
                // control.
                if (itemsControl.ItemContainerGenerator.IndexFromContainer(element) >= 0)
                {
                    return element;
                }

                // Walks up the visual tree, falling back to the logical tree for non-visual
                // elements, and stops at the control itself.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return null;
        }
    }
}
