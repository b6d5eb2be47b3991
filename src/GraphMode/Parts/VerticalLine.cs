/*
 * Places a vertical marker at a time value inside the parent graph. The time's X coordinate sets
 * the left margin, and the line's height matches the graph's usable height. Changes to
 * ValueToGraph or to the graph's width reposition the marker, and a zero time hides it.
 */
using System;
using System.Windows;

namespace Galroza.GraphMode.Parts
{
    public class VerticalLine : GraphPartBase
    {
        #region Static dependency properties
        public static readonly DependencyProperty ValueToGraphProperty
            = DependencyProperty.Register("ValueToGraph", typeof(TimeSpan), typeof(VerticalLine),
                new PropertyMetadata(new TimeSpan(), ValueToGraphProperty_Changed));
        #endregion

        #region Static property callbacks
        /// <summary>
        /// Recomputes both the position and the height whenever the marked time changes.
        /// </summary>
        private static void ValueToGraphProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VerticalLine line = (VerticalLine)d;
            line.UpdateHorizontal();
            line.UpdateVertical();
        }
        #endregion

        #region Properties
        public TimeSpan ValueToGraph
        {
            get { return (TimeSpan)GetValue(ValueToGraphProperty); }
            set { SetValue(ValueToGraphProperty, value); }
        }
        #endregion

        #region Constructors
        static VerticalLine()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(VerticalLine),
                new FrameworkPropertyMetadata(typeof(VerticalLine)));
        }
        #endregion

        #region IGraphPart implementations
        public override void UpdateHorizontal()
        {
            if (ParentGraph == null) { return; }
            // A zero TimeSpan, which is also the default, means no value to mark, so the line is
            // collapsed.
            if (ValueToGraph.Ticks == 0) { Visibility = Visibility.Collapsed; return; }

            double coordinate = ParentGraph.ValueToX(ValueToGraph);
            // A NaN coordinate leaves the earlier visibility and margin as they were.
            if (double.IsNaN(coordinate)) { return; }
            // An unset WPF Width is NaN, and NaN <= 0 is false, so only an explicit non-positive
            // width collapses the line.
            if (Width <= 0) { Visibility = Visibility.Collapsed; return; }

            Visibility = Visibility.Visible;

            // The left margin puts the line's left edge at the computed X coordinate.
            Margin = new Thickness(coordinate, 0, 0, 0);
        }

        public override void UpdateVertical()
        {
            if (ParentGraph == null) { return; }
            Height = ParentGraph.GetUsableHeight();
        }
        #endregion

        #region Abstract method implementations
        protected override void GraphWidthChanged()
        {
            UpdateHorizontal();
        }
        #endregion
    }
}
