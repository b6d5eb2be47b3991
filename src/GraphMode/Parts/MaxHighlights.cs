/*
 * Marks maximum data points with 14-pixel dots inside the templated PART_HighlightsGrid. Each dot
 * has an always-open tooltip showing its value and how far it sits below the highest marked point.
 * Redraw is the single drawing path; it runs on template apply, load, every update hook, width
 * change, a new DataPoints collection and becoming visible. It bails out unless the parent graph,
 * its X axis, the grid, a nonzero usable width, visibility, load state and a one-way Direction are
 * all in place. Each pass clears the grid, closing old tooltips, then asks GetMaxPoints for the
 * points to mark and converts each one to graph coordinates. Hiding or disposing the control
 * removes the dots.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Galroza.Data.GraphTypes;
using Galroza.Util;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// Small dots highlighting max values for bad zone.
    /// Dots are also decorated with there value and relative percentage.
    /// </summary>
    [TemplatePart(Name = "PART_HighlightsGrid", Type = typeof(Grid))]
    public class MaxHighlights : GraphPartBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Set in OnApplyTemplate. It stays null until the template is applied, or if the template
        /// has no Grid with that name; while it is null, Redraw does nothing.
        /// </summary>
        private Grid _highlightsGrid;

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(MaxHighlights), new PropertyMetadata(new Color()));

        static MaxHighlights()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MaxHighlights), new FrameworkPropertyMetadata(typeof(MaxHighlights)));
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            // Subscribed on every load. The Dispose triggered by Unloaded removes the handler, so
            // reloading does not stack handlers.
            IsVisibleChanged += OnIsVisibleChanged;
            Redraw();
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public static readonly DependencyProperty DataPointsProperty =
            DependencyProperty.Register("DataPoints", typeof(ObservableCollection<TimeSpanDataPoint>), typeof(MaxHighlights), new PropertyMetadata(null,
            (o, args) => { ((MaxHighlights)o).Redraw(); }));

        public ObservableCollection<TimeSpanDataPoint> DataPoints
        {
            get { return (ObservableCollection<TimeSpanDataPoint>)GetValue(DataPointsProperty); }
            set { SetValue(DataPointsProperty, value); }
        }

        public static readonly DependencyProperty DirectionProperty =
            DependencyProperty.Register("Direction", typeof(Direction), typeof(MaxHighlights), new PropertyMetadata(Direction.NotSetYet));

        public Direction Direction
        {
            get { return (Direction)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        public override void UpdateHorizontal()
        {
            Redraw();
        }

        public override void UpdateVertical()
        {
            Redraw();
        }

        protected override void GraphWidthChanged()
        {
            NotifyPropertyChanged(nameof(GraphWidth));
            Width = GraphWidth;
            Redraw();
        }

        private void Redraw()
        {
            // The usable width is read only once the parent graph is loaded; otherwise it is 0,
            // which fails the guard below.
            var usableWidth = ParentGraph?.IsLoaded ?? false ? ParentGraph.GetUsableWidth() : 0;
            // Unset and Bidirectional directions are never drawn.
            if (ParentGraph?.XAxis == null ||
                ParentGraph.XAxis.VisibleSpan == TimeSpan.MinValue ||
                !IsVisible ||
                _highlightsGrid == null ||
                !IsLoaded ||
                Math.Abs(usableWidth) < 0.0001 ||
                double.IsNaN(usableWidth) ||
                Direction == Direction.NotSetYet ||
                Direction == Direction.Bidirectional)
            {
                return;
            }

            // Set height
            Height = ParentGraph.GetUsableHeight();

            var benchmark = new Stopwatch();

            // Get values
            ClearHighlightGrid();
            if (DataPoints == null || DataPoints.Count == 0)
            {
                return;
            }

            ClearHighlightGrid();

            var dataPoints = DataPoints;
            var color = Color;

            if (!dataPoints.Any())
            {
                return;
            }

            benchmark.Restart();

            // The points to mark depend on Direction. An empty result leaves the grid cleared.
            var maxPoints = dataPoints.GetMaxPoints(Direction);
            if (!maxPoints.Any())
            {
                return;
            }

            // The highest marked value is the reference for every percentage below.
            var maxValue = maxPoints.Max(p => p.Value);

            // Lastly, add the highlights
            var resTitle = new ComponentResourceKey(typeof(Graph), "MaxHighlightsTitle");
            var resSubtitle = new ComponentResourceKey(typeof(Graph), "MaxHighlightsSubtitle");
            foreach (var dataPoint in maxPoints)
            {
                var ellipse = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                var halfWidth = ellipse.Width / 2;
                var halfHeight = ellipse.Height / 2;

                var margin = new Thickness(ParentGraph.ValueToX(dataPoint.Time), ParentGraph.ValueToY(dataPoint.Value), 0, 0);
                // The dot is shifted by half its 14-pixel size so it centres on the point. A point
                // at (200, 50) gives a margin of (193, 43).
                var circleMargin = new Thickness(margin.Left - halfWidth, margin.Top - halfHeight, 0, 0);
                ellipse.Margin = circleMargin;
                _highlightsGrid.Children.Add(ellipse);

                // Create highlight tooltip containing data point's value and the relative percentage
                var perc = (maxValue - dataPoint.Value) / maxValue * 100;

                var textBlockValue = new TextBlock
                {
                    Style = (Style)FindResource(resTitle),
                    Text = dataPoint.Value.ToString("F0")
                };

                var textBlockPerc = new TextBlock
                {
                    Style = (Style)FindResource(resSubtitle)
                };

                StackPanel sp = new StackPanel();

                // Points within 0.001 of the maximum show "(Max)" instead of a percentage.
                textBlockPerc.Text = DoubleUtil.IsWithinTolerance(maxValue, dataPoint.Value, 0.001) ? "(Max)" : $"({perc:F0}%)";
                sp.Children.Add(textBlockValue);
                sp.Children.Add(textBlockPerc);

                ellipse.ToolTip = new ToolTip
                {
                    Content = sp,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                    VerticalOffset = -10, // to fit the whole body
                    PlacementTarget = ellipse,
                    Background = new SolidColorBrush(Color)
                };

                var toolTip = (ToolTip)ellipse.ToolTip;
                toolTip.FontSize = 10.0;
                // Opening each tooltip with StaysOpen shows every label without hovering. This is
                // why ClearHighlightGrid closes each one before removing the dots.
                toolTip.IsOpen = true;
                toolTip.StaysOpen = true;
            }

            benchmark.Stop();
        }

        private void ClearHighlightGrid()
        {
            if (_highlightsGrid == null)
            {
                return;
            }

            if (_highlightsGrid.Children.Count > 0)
            {
                foreach (var child in _highlightsGrid.Children)
                {
                    var ellipse = child as Ellipse;
                    if (ellipse != null)
                    {
                        // Each dot's tooltip is closed and detached before the grid is emptied,
                        // undoing the IsOpen and StaysOpen set in Redraw.
                        var tt = (ToolTip)ellipse.ToolTip;
                        tt.StaysOpen = false;
                        tt.IsOpen = false;
                        ellipse.ToolTip = null;
                    }
                }
            }
            _highlightsGrid.Children.Clear();
        }

        /// <summary>
        /// Falls back to 500 when no parent graph has been set.
        /// </summary>
        private double GraphWidth => ParentGraph?.GraphWidth ?? 500d;
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Redrawing here covers loads and data that arrived before the template part existed,
            // when Redraw returned early.
            _highlightsGrid = GetTemplateChild("PART_HighlightsGrid") as Grid;
            Redraw();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Hiding clears the dots and tooltips at once. Becoming visible redraws, because
            // Redraw skips while hidden.
            if (!IsVisible)
            {
                ClearHighlightGrid();
                return;
            }

            Redraw();
        }

        public override void Dispose()
        {
            // The base class calls Dispose on Unloaded, so unloading clears the dots and drops the
            // visibility handler, which OnLoaded adds back.
            base.Dispose();
            ClearHighlightGrid();
            IsVisibleChanged -= OnIsVisibleChanged;
        }
    }
}
