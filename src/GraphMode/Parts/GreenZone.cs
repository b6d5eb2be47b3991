/*
 * Sizes and positions the control vertically so its top sits at a "visible maximum" taken from
 * Max, and its height spans InroadPercentage percent of that value downward. It stretches
 * horizontally to the graph width. MaxProperty_Changed moves the CollectionChanged handler from
 * the old collection to the new one, and OnLoaded resubscribes. Replacing or editing Max, changing
 * InroadPercentage, or loading the control all end in UpdateVertical. Width changes from the
 * parent graph raise PropertyChanged for GraphWidth and set Width. Dispose drops both the graph
 * subscription and the collection subscription.
 */
using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Galroza.GraphMode.Parts
{
    public sealed class GreenZone : GraphPartBase, INotifyPropertyChanged
    {
        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(ObservableCollection<double>), typeof(GreenZone), new PropertyMetadata(null, MaxProperty_Changed));
        public static readonly DependencyProperty InroadPercentageProperty =
            DependencyProperty.Register("InroadPercentage", typeof(int), typeof(GreenZone), new PropertyMetadata(0, InroadPercentageProperty_Changed));

        static GreenZone()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GreenZone), new FrameworkPropertyMetadata(typeof(GreenZone)));
        }

        public override void Dispose()
        {
            base.Dispose();
            RemoveMaxCollectionListener();
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            if (Max != null)
            {
                // Unsubscribing first keeps one handler after repeated loads. The layout is
                // recomputed because collection changes made while the control was unloaded were
                // not observed: Dispose removed the listener.
                Max.CollectionChanged -= OnMaxChanged;
                Max.CollectionChanged += OnMaxChanged;
                UpdateVertical();
            }
        }

        private void RemoveMaxCollectionListener()
        {
            if (Max != null)
            {
                Max.CollectionChanged -= OnMaxChanged;
            }
        }

        private static void MaxProperty_Changed(DependencyObject d,
    DependencyPropertyChangedEventArgs e)
        {
            var control = (GreenZone)d;
            var oldCollection = e.OldValue as ObservableCollection<double>;
            // Either the old or the new value may be null, so only the current Max instance drives
            // updates.
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= control.OnMaxChanged;
            }

            var newCollection = e.NewValue as ObservableCollection<double>;
            if (newCollection != null)
            {
                newCollection.CollectionChanged += control.OnMaxChanged;
            }

            control.UpdateVertical();
        }

        private void OnMaxChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateVertical();
        }

        public ObservableCollection<double> Max
        {
            get { return (ObservableCollection<double>)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        private static void InroadPercentageProperty_Changed(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var control = (GreenZone)d;
            control.UpdateVertical();
        }

        public int InroadPercentage
        {
            get { return (int)GetValue(InroadPercentageProperty); }
            set { SetValue(InroadPercentageProperty, value); }
        }

        /// <summary>
        /// Falls back to 500 when no parent graph has been set.
        /// </summary>
        public double GraphWidth => ParentGraph?.GraphWidth ?? 500d;

        public override void UpdateHorizontal()
        {
            GraphWidthChanged();
        }

        public override void UpdateVertical()
        {
            if (ParentGraph == null || Max == null)
            {
                return;
            }

            // Get the "visual" max
            var visibleMax = Max.Count == 0 ? 0 : (Max[0] > 0 || Max.Count < 2 ? Max[0] : Max[1]);
            // A near-zero maximum would collapse the zone, so 90% of the Y axis visible span is
            // used instead.
            if (Math.Abs(visibleMax) < 0.001)
            {
                visibleMax = ParentGraph.YAxis.VisibleSpan * 0.9;
            }

            // Convert value to the Y coordinate
            var y = ParentGraph.ValueToY(visibleMax);
            // Convert inroad percentage value to Y cordinate and
            // get height by diffing these two 
            var h = ParentGraph.ValueToY((visibleMax * (100 - InroadPercentage)) / 100) - y;

            // If height is negative, set to 0
            if (h < 0)
            {
                // A negative height keeps the previous Visibility, Height and Margin.
                return;
            }

            Visibility = Visibility.Visible;
            Height = h;
            // The top margin puts the upper edge at the visible maximum's Y coordinate.
            Margin = new Thickness(0, y, 0, 0);
        }

        protected override void GraphWidthChanged()
        {
            NotifyPropertyChanged(nameof(GraphWidth));
            // Width is assigned only for a positive graph width; otherwise the previous width
            // stays.
            if (GraphWidth > 0)
            {
                Width = GraphWidth;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
