/*
 * Draws a horizontal line across the graph at the Y coordinate of ValueToGraph. Changing
 * ValueToGraph re-runs UpdateVertical. That method collapses the line for values near zero or when
 * its own Height is not positive, and otherwise sets its top margin. The width follows the
 * parent's GraphWidth through UpdateHorizontal and the width-changed hook, which also raises
 * PropertyChanged so bindings to GraphWidth refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Galroza.GraphMode.Parts
{
    public class HorizontalLine : GraphPartBase, INotifyPropertyChanged
    {
        public static readonly DependencyProperty ValueToGraphProperty =
            DependencyProperty.Register("ValueToGraph", typeof(double), typeof(HorizontalLine),
                new PropertyMetadata(0.0, ValueToGraphProperty_Changed));

        static HorizontalLine()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HorizontalLine), new FrameworkPropertyMetadata(typeof(HorizontalLine)));
        }

        private static void ValueToGraphProperty_Changed(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var control = (HorizontalLine)d;
            control.UpdateVertical();
        }

        public double ValueToGraph
        {
            get { return (double)GetValue(ValueToGraphProperty); }
            set { SetValue(ValueToGraphProperty, value); }
        }

        public override void UpdateHorizontal()
        {
            Width = GraphWidth;
        }

        public override void UpdateVertical()
        {
            if (ParentGraph == null)
            {
                return;
            }

            // Skip the 0-values
            if (Math.Abs(ValueToGraph) < 0.001)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            // Get the Y coordinate
            var y = ParentGraph.ValueToY(ValueToGraph);

            // Check whether horizontal line height is positive
            // If not, assume the line is not visible
            if (Height <= 0)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;
            Margin = new Thickness(0, y, 0, 0);
        }

        /// <summary>
        /// Falls back to 500 when no parent graph has been set.
        /// </summary>
        public double GraphWidth => ParentGraph?.GraphWidth ?? 500d;

        protected override void GraphWidthChanged()
        {
            NotifyPropertyChanged(nameof(GraphWidth));
            Width = GraphWidth;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
