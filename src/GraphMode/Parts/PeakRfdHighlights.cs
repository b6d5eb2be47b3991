/*
 * Outlines rate-of-force-development spans on the parent graph as rectangles, each with a
 * permanently open tooltip. Redraw splits the DataPoints series into runs for the chosen Direction
 * and asks each run for its RFD up to the highest peak and up to the first peak. The highest-peak
 * span is always boxed; the first-peak span is boxed too when it ends earlier. MakeHighlight turns
 * an RfdData's start and end points into pixel geometry, and MakeRfdDataTooltip builds the
 * two-line text. ClearHighlightGrid closes the tooltips and removes everything before each
 * rebuild, when the control is hidden and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Galroza.Common.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Extensions;
using Galroza.Util.Wpf.Common;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// Draws nothing while Direction is Bidirectional or Static, and Direction defaults to
    /// Bidirectional, so a direction must be set for any highlight to appear.
    /// </summary>
    public class PeakRfdHighlights : GraphPartBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Only DataPoints has a change callback. Changing Color or Direction alone does not
        /// redraw; the new value is read on the next Redraw.
        /// </summary>
        static PeakRfdHighlights()
        {
            ColorProperty = DependencyProperty.Register("Color",
                typeof (Color),
                typeof (PeakRfdHighlights), new PropertyMetadata(default(Color)));
            DataPointsProperty = DependencyProperty.Register("DataPoints",
                typeof (ObservableCollection<TimeSpanDataPoint>),
                typeof (PeakRfdHighlights), new PropertyMetadata(null, (o, args) =>
                                                                       {
                                                                           PeakRfdHighlights s = (PeakRfdHighlights)o;
                                                                           s.Redraw();
                                                                       }));
            DirectionProperty = DependencyProperty.Register("Direction",
                typeof(Direction),
                typeof(PeakRfdHighlights), new PropertyMetadata(Direction.Bidirectional));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PeakRfdHighlights),
                new FrameworkPropertyMetadata(typeof(PeakRfdHighlights)));
        }

        /// <summary>
        /// Unlike OnLoaded in MaxSubset, this does not draw; drawing happens from OnApplyTemplate,
        /// a data change, an axis update or visibility changes.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            IsVisibleChanged += OnIsVisibleChanged;
        }

        public Color Color
        {
            get { return (Color) GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
        public ObservableCollection<TimeSpanDataPoint> DataPoints
        {
            get { return (ObservableCollection<TimeSpanDataPoint>) GetValue(DataPointsProperty); }
            set { SetValue(DataPointsProperty, value); }
        }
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
            NotifyPropertyChanged("GraphWidth");
            Width = GraphWidth;
            Redraw();
        }
        /// <summary>
        /// Rebuilds all RFD highlights, provided the graph is ready and a single direction is
        /// selected.
        /// </summary>
        private void Redraw()
        {
            // Usable width is read only from a loaded parent graph; otherwise 0 is used so the
            // guard below stops the pass.
            double actualWidth = (ParentGraph?.IsLoaded ?? false) ? ParentGraph.GetUsableWidth() : 0;
            // On any of these conditions Redraw returns without clearing, so switching Direction
            // to Bidirectional leaves earlier rectangles on screen.
            if (ParentGraph?.XAxis == null ||
                ParentGraph.XAxis.VisibleSpan == TimeSpan.MinValue ||
                !IsVisible ||
                _highlightsGrid == null ||
                !IsLoaded ||
                Math.Abs(actualWidth) < 0.0001 ||
                double.IsNaN(actualWidth) || Direction == Direction.Bidirectional || Direction == Direction.Static)
            {
                return;
            }

            // The control is matched to the graph's plotting height so that ValueToY positions
            // line up with the data.
            Height = ParentGraph.GetUsableHeight();

            var timer = new Stopwatch();

            // The grid is emptied before the empty-data check, so setting DataPoints to null or an
            // empty collection removes the old rectangles.
            ClearHighlightGrid();
            if (DataPoints == null || DataPoints.Count == 0)
            {
                return;
            }

            ClearHighlightGrid();

            IReadOnlyList<TimeSpanDataPoint> dataPoints = DataPoints;

            var color = Color;

            if (!dataPoints.Any())
            {
                return;
            }

            timer.Restart();

            // Each run from GetRuns for the current Direction is materialised once into an array,
            // because it is read twice for the two RFD calculations.
            foreach (IEnumerable<TimeSpanDataPoint> enumerable in dataPoints.GetRuns(Direction))
            {
                var run = enumerable.ToArray();
                RfdData rfdDataToFirstPeak = run.GetRfdToFirstPeak();
                RfdData rfdDataToHighestPeak = run.GetRfdToHighestPeak();
                Rectangle rfdMaxRect = MakeHighlightAndTooltip(rfdDataToHighestPeak, color, "Avg RFD to Max Force").Item1; // always drawn
                _highlightsGrid.Children.Add(rfdMaxRect);
                // The first-peak box is added only when the first peak ends strictly earlier than
                // the highest peak; when they coincide, only the "Max Force" box appears.
                if (rfdDataToFirstPeak.End.Time < rfdDataToHighestPeak.End.Time)
                {
                    Rectangle rect = MakeHighlightAndTooltip(rfdDataToFirstPeak, color, "Avg RFD To First Peak").Item1;
                    _highlightsGrid.Children.Add(rect);
                }
            }

            timer.Stop();
        }

        /// <summary>
        /// Builds the rectangle and attaches a ToolTip that is opened straight away and stays open
        /// until ClearHighlightGrid closes it. The tooltip uses the highlight colour as its
        /// background.
        /// </summary>
        private (Rectangle rectangle, StackPanel stackPanel) MakeHighlightAndTooltip(RfdData rfdData, Color color, string label)
        {
            Rectangle rectangle = MakeHighlight(rfdData, color);
            StackPanel tooltip = MakeRfdDataTooltip(rfdData, label);
            rectangle.ToolTip = new ToolTip { Content = tooltip,
                                              Placement = PlacementMode.Top,
                                              VerticalOffset = -10,
                                              PlacementTarget = rectangle,
                                              Background = new SolidColorBrush(color)
                                            };
            ToolTip tt = (ToolTip)rectangle.ToolTip;
            tt.FontSize = 10;
            tt.IsOpen = true;
            tt.StaysOpen = true;
            return (rectangle, tooltip);
        }

        /// <summary>
        /// Header line: label plus RFD value rounded to a whole number. Second line: change in
        /// force and change in time in whole milliseconds, e.g. "Δf = 850 / Δt = 120ms".
        /// </summary>
        private static StackPanel MakeRfdDataTooltip(RfdData rfdData, string label)
        {
            var header = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 20,
                Text = $"{label}: {rfdData.Value:F0}"
            };

            var deltas = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 14,
                Text = $"Δf = {rfdData.ChangeInForce:F0} / Δt = {rfdData.ChangeInTime.TotalMilliseconds:F0}ms"
            };
            StackPanel stackPanel = new StackPanel
                                    {
                                        Children =
                                        {
                                            header, deltas
                                        }
                                    };
            return stackPanel;
        }

        /// <summary>
        /// Sizes the rectangle so its corners fall on the RFD span's start and end points in pixel
        /// space.
        /// </summary>
        private Rectangle MakeHighlight(RfdData rfdData, Color color)
        {
            // Height is the pixel distance between the start and end values; width is the pixel
            // distance between the start and end times.
            double height = ParentGraph.ValueToY(rfdData.Start.Value) - ParentGraph.ValueToY(rfdData.End.Value);
            double width = ParentGraph.ValueToX(rfdData.End.Time) - ParentGraph.ValueToX(rfdData.Start.Time);

            var rectangle = new Rectangle
                            {
                                Width = width,
                                Height = height,
                                Stroke = new SolidColorBrush(color),
                                StrokeThickness = 2,
                                Fill = new SolidColorBrush(Colors.Transparent),
                                VerticalAlignment = VerticalAlignment.Top,
                                HorizontalAlignment = HorizontalAlignment.Left
                            };

            // With Top/Left alignment the margin places the top-left corner at the start time's x
            // and the end value's y.
            Thickness margin = new Thickness(ParentGraph.ValueToX(rfdData.Start.Time), ParentGraph.ValueToY(rfdData.End.Value), 0, 0);
            rectangle.Margin = margin;

            return rectangle;
        }
        /// <summary>
        /// Each rectangle added by Redraw has a ToolTip, and the cast relies on that. The tooltips
        /// are closed and detached before the grid's children are removed.
        /// </summary>
        private void ClearHighlightGrid()
        {
            if (_highlightsGrid == null)
            {
                return;
            }

            if (_highlightsGrid.Children.Count > 0)
            {
                foreach (object child in _highlightsGrid.Children)
                {
                    if (child is Rectangle rect)
                    {
                        ToolTip toolTip = (ToolTip) rect.ToolTip;
                        toolTip.StaysOpen = false;
                        toolTip.IsOpen = false;
                        rect.ToolTip = null;
                    }
                }
            }

            _highlightsGrid.Children.Clear();
        }

        /// <summary>
        /// Falls back to 500 pixels when there is no parent graph.
        /// </summary>
        private double GraphWidth
        {
            get
            {
                return ParentGraph?.GraphWidth ?? 500;
            }
        }

        /// <summary>
        /// Draws as soon as the grid is found, since Redraw does nothing while it is null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _highlightsGrid = GetTemplateChild("PART_HighlightsGrid") as Grid;
            Redraw();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public static readonly DependencyProperty ColorProperty;
        public static readonly DependencyProperty DataPointsProperty;
        private Grid _highlightsGrid;
        public static readonly DependencyProperty DirectionProperty;

        /// <summary>
        /// Hiding clears the rectangles and their open tooltips; becoming visible draws them again.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (!IsVisible)
            {
                ClearHighlightGrid();
            }
            else
            {
                Redraw();
            }
        }

        /// <summary>
        /// Removes the handler added in OnLoaded and closes any tooltips still open.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            IsVisibleChanged -= OnIsVisibleChanged;
            ClearHighlightGrid();
        }
    }
}
