/*
 * Draws a sequence of time-stamped points as a single polyline inside a parent graph. Each point's
 * time and value are turned into screen coordinates through the parent graph, and LineSimplifier
 * thins the result before it goes to the template's Polyline. Every trigger rebuilds the whole
 * line through RedrawAllPoints: the template being applied, the data being replaced, a render size
 * change, and horizontal or vertical updates. Only replacing DataPoints as a whole is observed,
 * since IReadOnlyCollection raises no change events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Util;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// The template has to provide a Polyline with this name; without it nothing is drawn.
    /// </summary>
    [TemplatePart(Name = "PART_Line", Type = typeof(Polyline))]
    public class ReadOnlySimplifiedLine : GraphPartBase
    {
        #region Fields
        private Polyline _line;
        #endregion

        #region Static dependency properties
        public static readonly DependencyProperty StrokeProperty
            = DependencyProperty.Register("Stroke", typeof(Brush), typeof(ReadOnlySimplifiedLine),
                new PropertyMetadata(null));

        public static readonly DependencyProperty StrokeThicknessProperty
            = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ReadOnlySimplifiedLine),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty DataPointsProperty
            = DependencyProperty.Register("DataPoints", typeof(IReadOnlyCollection<TimeSpanDataPoint>), typeof(ReadOnlySimplifiedLine),
                new PropertyMetadata(null, DataPointsProperty_Changed));
        #endregion

        #region Constructors
        static ReadOnlySimplifiedLine()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ReadOnlySimplifiedLine),
                new FrameworkPropertyMetadata(typeof(ReadOnlySimplifiedLine)));
        }
        #endregion

        #region Properties
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        private static void DataPointsProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ReadOnlySimplifiedLine)d).OnDataPointsChanged();
        }

        private void OnDataPointsChanged()
        {
            RedrawAllPoints();
        }

        public IReadOnlyCollection<TimeSpanDataPoint> DataPoints
        {
            get { return (IReadOnlyCollection<TimeSpanDataPoint>)GetValue(DataPointsProperty); }
            set { SetValue(DataPointsProperty, value); }
        }
        #endregion

        #region Method overrides
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _line = GetTemplateChild("PART_Line") as Polyline;
            RedrawAllPoints();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            RedrawAllPoints();
        }
        #endregion

        #region IGraphPart method implementations
        public override void UpdateHorizontal()
        {
            RedrawAllPoints();
        }

        public override void UpdateVertical()
        {
            RedrawAllPoints();
        }
        #endregion

        #region Abstract method implementations
        /// <summary>
        /// No work is done here; width changes reach the line through UpdateHorizontal or a render
        /// size change.
        /// </summary>
        protected override void GraphWidthChanged()
        {
        }
        #endregion

        #region Helpers
        private bool HasDataPoints()
        {
            return DataPoints != null && DataPoints.Any();
        }

        /// <summary>
        /// Both converters go through ParentGraph, so the part must be attached to a graph before
        /// data is drawn.
        /// </summary>
        private double ValueToY(double value)
        {
            return ParentGraph.ValueToY(value);
        }

        private double ValueToX(TimeSpan time)
        {
            return ParentGraph.ValueToX(time);
        }

        private void RedrawAllPoints()
        {
            // Before the template is applied there is no line to fill; OnApplyTemplate calls back
            // here once it exists.
            if (_line == null) { return; }

            // Clearing before the data check means null or empty data leaves an empty line rather
            // than stale points.
            _line.Points.Clear();

            if (!HasDataPoints()) { return; }

            // Change data points to window point for plotting
            Point[] points = new Point[DataPoints.Count];

            int counter = 0;

            foreach (Point point in DataPoints
                .Select(dataPoint => new Point { X = ValueToX(dataPoint.Time), Y = ValueToY(dataPoint.Value) }))
            {
                points[counter] = point;

                counter++;
            }

            // Simplify lines
            List<Point> simplifiedPoints = LineSimplifier.SimplifyArray(points, 0.5, true);

            _line.Points = new PointCollection(simplifiedPoints);
        }
        #endregion
    }
}
