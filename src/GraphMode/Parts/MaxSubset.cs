/*
 * Draws a circled marker with an open tooltip on the highest point of each data series inside a
 * horizontal pixel window of the parent graph. The window's left pixel and width are converted to
 * times, and each series is binary-searched by time to find the index range it covers. The largest
 * value in that range becomes the marker, and markers are ranked by value so their tooltips can
 * alternate above and below. Property changes, visibility changes and axis updates all call
 * Redraw, which quietly does nothing until the control is loaded and visible, the template grid
 * exists and the graph has a usable width. ClearHighlightGrid closes and removes the markers drawn
 * by the previous pass.
 */
using System;
using System.Collections.Generic;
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
using Galroza.Util.Wpf.Common;
using Galroza.Util;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// The control template must provide a Grid with this name; Redraw and ClearHighlightGrid do
    /// nothing while it is missing.
    /// </summary>
    [TemplatePart(Name = "PART_HighlightsGrid", Type = typeof(Grid))]
    public class MaxSubset : GraphPartBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Registers the dependency properties, and the change callbacks that keep the derived
        /// brushes and margin current and trigger redraws.
        /// </summary>
        static MaxSubset()
        {
            // A new series collection invalidates the old markers, so they are removed before
            // drawing again; Redraw may still bail out and leave the grid empty.
            DataPointsProperty = DependencyProperty.Register("DataPoints",
                                                             typeof(DataPointsGroupCollection),
                                                             typeof(MaxSubset), new PropertyMetadata(null, (o, args) =>
                                                                                                           {
                                                                                                               MaxSubset s = (MaxSubset)o;
                                                                                                               s.ClearHighlightGrid();
                                                                                                               s.Redraw();
                                                                                                           }));
            // The left pixel is also pushed into ComputedMargin, so anything bound to that margin
            // starts at the window's left edge.
            LeftMostPointProperty = DependencyProperty.Register("LeftMostPoint",
                                                             typeof(double),
                                                             typeof(MaxSubset), new PropertyMetadata(0.0, (o, args) =>
                                                                                                           {
                                                                                                               MaxSubset s = (MaxSubset)o;
                                                                                                               s.ComputedMargin = new Thickness((double) args.NewValue, 0, 0, 0);
                                                                                                               s.Redraw();
                                                                                                           }));
            // Width in pixels of the window to search; Redraw ignores zero, negative or NaN
            // widths.
            SpanWidthProperty = DependencyProperty.Register("SpanWidth",
                typeof (double),
                typeof (MaxSubset), new PropertyMetadata(0.0, (o, args) =>
                                                              {
                                                                  ((MaxSubset)o).Redraw();
                                                              }));
            // One colour feeds two brushes: a 40% opacity fill and a fully opaque border of the
            // same colour.
            DisplayColorProperty = DependencyProperty.Register("DisplayColor",
                typeof(Color),
                typeof(MaxSubset), new PropertyMetadata(default(Color),
                    (o, args) =>
                    {
                        MaxSubset c = (MaxSubset)o;
                        c.ComputedBackground = new SolidColorBrush
                        {
                            Color = (Color)args.NewValue,
                            Opacity = .4
                        };
                        c.ComputedBorderBrush = new SolidColorBrush((Color)args.NewValue);
                    })
            );
            // These computed properties have no callbacks; they are only written by the
            // DisplayColor and LeftMostPoint callbacks.
            ComputedBorderBrushProperty = DependencyProperty.Register("ComputedBorderBrush",
                typeof(Brush),
                typeof(MaxSubset), new PropertyMetadata(null));
            ComputedBackgroundProperty = DependencyProperty.Register("ComputedBackground",
                typeof(Brush),
                typeof(MaxSubset), new PropertyMetadata(null));
            ComputedMarginProperty = DependencyProperty.Register("ComputedMargin",
                typeof(Thickness),
                typeof(MaxSubset), new PropertyMetadata(default(Thickness)));
            HighlightTextProperty = DependencyProperty.Register("HighlightText",
                typeof(string),
                typeof(MaxSubset), new PropertyMetadata(null));
            // Optional callback that receives a message and the exception when pixel-to-time
            // conversion fails; when it is null the failure is silent.
            NotifyExceptionActionProperty = DependencyProperty.Register("NotifyExceptionAction",
                typeof(Action<string, Exception>),
                typeof(MaxSubset),
                new PropertyMetadata(null));
            // Makes the control look up its default style by its own type rather than its base
            // type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MaxSubset),
                                                     new FrameworkPropertyMetadata(typeof(MaxSubset)));
        }

        /// <summary>
        /// The time comparer is needed by the binary searches in Redraw.
        /// </summary>
        public MaxSubset()
        {
            ByTimeComparer = new TimeSpanDataPointByTimeComparer();
            ByValueComparer = new TimeSpanDataPointByValueConverter();
        }

        /// <summary>
        /// Visibility tracking starts only once the control is loaded, and the first draw happens
        /// here because Redraw returns early before IsLoaded is true.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            IsVisibleChanged += OnIsVisibleChanged;
            Redraw();
        }

        /// <summary>
        /// Unhooks the visibility handler added in OnLoaded and closes any open marker tooltips.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            IsVisibleChanged -= OnIsVisibleChanged;
            ClearHighlightGrid();
        }
        /// <summary>
        /// Hiding the control removes the markers so their open tooltips do not stay on screen;
        /// showing it draws them again.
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
        /// Orders points by Value; nothing in this file passes it to a search or sort.
        /// </summary>
        public TimeSpanDataPointByValueConverter ByValueComparer { get; set; }
        public TimeSpanDataPointByTimeComparer ByTimeComparer { get; set; }
        public DataPointsGroupCollection DataPoints
        {
            get { return (DataPointsGroupCollection)GetValue(DataPointsProperty); }
            set { SetValue(DataPointsProperty, value); }
        }
        public double LeftMostPoint
        {
            get { return (double)GetValue(LeftMostPointProperty); }
            set { SetValue(LeftMostPointProperty, value); }
        }
        public Color DisplayColor
        {
            get { return (Color)GetValue(DisplayColorProperty); }
            set { SetValue(DisplayColorProperty, value); }
        }
        public Brush ComputedBorderBrush
        {
            get { return (Brush)GetValue(ComputedBorderBrushProperty); }
            set { SetValue(ComputedBorderBrushProperty, value); }
        }
        public Brush ComputedBackground
        {
            get { return (Brush)GetValue(ComputedBackgroundProperty); }
            set { SetValue(ComputedBackgroundProperty, value); }
        }
        public Thickness ComputedMargin
        {
            get { return (Thickness)GetValue(ComputedMarginProperty); }
            set { SetValue(ComputedMarginProperty, value); }
        }
        public string HighlightText
        {
            get { return (string)GetValue(HighlightTextProperty); }
            set { SetValue(HighlightTextProperty, value); }
        }
        public Action<string, Exception> NotifyExceptionAction
        {
            get { return (Action<string, Exception>)GetValue(NotifyExceptionActionProperty); }
            set { SetValue(NotifyExceptionActionProperty, value); }
        }
        /// <summary>
        /// Rebuilds all markers from scratch: it converts the pixel window to times, finds each
        /// series' index range, picks each range's maximum, and adds one ellipse with an open
        /// tooltip per series.
        /// </summary>
        private void Redraw()
        {
            // Each condition either makes the pixel-to-time conversion meaningless or leaves no
            // grid to draw into. For example, a usable width of 0 or a SpanWidth of 0 stops the
            // pass here, and the current markers stay as they are.
            if (double.IsNaN(LeftMostPoint) ||
                double.IsNaN(SpanWidth) ||
                DataPoints == null ||
                SpanWidth <= 0 ||
                ParentGraph?.XAxis == null ||
                ParentGraph.XAxis.VisibleSpan == TimeSpan.MinValue ||
                !IsVisible ||
                _highlightsGrid == null ||
                !IsLoaded ||
                Math.Abs(ParentGraph.GetUsableWidth()) < 0.0001 ||
                double.IsNaN(ParentGraph.GetUsableWidth()))
            {
                return;
            }
            // The control is stretched to the graph's plotting height so that markers placed by
            // ValueToY line up with the plotted data.
            Height = ParentGraph.GetUsableHeight();
            var timer = new Stopwatch();
            timer.Start();

            TimeSpan leftMostTimeSpan;
            TimeSpan rightMostTimeSpan;

            try
            {
                // The window edges are LeftMostPoint and LeftMostPoint + SpanWidth, so a window at
                // x = 100 with a width of 50 searches between the times at pixels 100 and 150.
                leftMostTimeSpan = ParentGraph.XToValue(LeftMostPoint);
                rightMostTimeSpan = ParentGraph.XToValue(LeftMostPoint + SpanWidth);
            }
            catch (Exception e)
            {
                // On failure the old markers are left in place and nothing new is drawn.
                NotifyExceptionAction?.Invoke("Got an exception when trying to convert pixel values to TimeSpans in MaxSubset", e);

                return;
            }
            timer.Stop();

            var totalMilliseconds = timer.Elapsed;

            Console.WriteLine($"Left Most Point is: {LeftMostPoint}");
            Console.WriteLine($"Span width is: {SpanWidth}");

            Console.WriteLine($"Left Time Span: {leftMostTimeSpan:mm\\:ss\\.ffffff}");
            Console.WriteLine($"Right Time Span: {rightMostTimeSpan:mm\\:ss\\.ffffff}");

            Console.WriteLine($"Took {totalMilliseconds:mm\\:ss\\.ffffff} to calculate TimeSpan coordinates from X Values");

            // Returns before clearing, so an emptied collection does not remove the markers
            // already on screen; only the DataPoints change callback clears them.
            if (DataPoints.Count == 0)
            {
                return;
            }

            timer.Restart();
            // Maps each series with non-null Points to a (start index, count) pair. BinarySearch
            // with ByTimeComparer requires every Points list to be sorted by Time.
            var indexPairs = DataPoints
                                .Where(pc => pc.Points != null)
                                .ToDictionary(pc => pc,
                                              pointCollection =>
                                              {
                                                      // When the time is not found, BinarySearch returns
                                                      // the bitwise complement of the index of the next
                                                      // later point, or of Count when no point is later.
                                                      int high = pointCollection.Points.BinarySearch(new TimeSpanDataPoint { Time = leftMostTimeSpan },
                                                                                                    ByTimeComparer);
                                                      int low = pointCollection.Points.BinarySearch(new TimeSpanDataPoint { Time = rightMostTimeSpan },
                                                                                                    ByTimeComparer);

                                                      // Start index when the left time misses: take the
                                                      // last point before it. With times 0,10,20,30 and a
                                                      // left time of 15, ~high is 2, so high becomes 1
                                                      // (time 10). A left time before every point gives
                                                      // -1, which the filter below drops.
                                                      if (high < 0)
                                                      {
                                                          high = ~high - 1;
                                                      }

                                                      // End index when the right time misses: take the
                                                      // first point after it, clamped to the last index.
                                                      // With times 0,10,20,30 and a right time of 25, low
                                                      // becomes 3; a right time past 30 gives 4, which is
                                                      // clamped to 3.
                                                      if (low < 0)
                                                      {
                                                          low = ~low;

                                                          if (low == pointCollection.Points.Count)
                                                          {
                                                              low -= 1;
                                                          }
                                                      }

                                                      // The range covers indices from high up to but not
                                                      // including low. In the example above that is 3 - 1
                                                      // = 2 points, the ones at times 10 and 20. The count
                                                      // is zero or negative when both searches land on the
                                                      // same point or cross.
                                                      int count = (low - high);

                                                      return Tuple.Create(high, count);

                                                  });

            timer.Stop();
            var totalTime2 = timer.Elapsed;

            Console.WriteLine($"Took {totalTime2:mm\\:ss\\.ffffff} to find the indices");

            // Old markers go only after the new index ranges are known, so a failed conversion
            // above keeps them.
            ClearHighlightGrid();

            // Nothing is drawn unless at least one series has a positive count and a start index
            // of 0 or more.
            if (indexPairs.Count == 0 ||
                !indexPairs.Any(pair => pair.Value.Item2 > 0 && pair.Value.Item1 >= 0))
            {
                return;
            }

            timer.Restart();

            // Builds a map from each series with a usable range to its highest point inside that
            // range.
            var maxPoints = indexPairs.Where(indexPair => indexPair.Value.Item2 > 0 && indexPair.Value.Item1 >= 0)
                                      .ToDictionary(pair => pair.Key,
                                                    indexPair =>
                                                    {
                                                        int index = indexPair.Value.Item1;
                                                        int count = indexPair.Value.Item2;

                                                        // Copies just the window's slice of the series,
                                                        // positions index through index + count - 1.
                                                        TimeSpanDataPoint[] points = indexPair.Key.Points
                                                                                              .Skip(index)
                                                                                              .Take(count)
                                                                                              .ToArray();

                                                        double max = points.Max(p => p.Value);

                                                        // The 0.001 tolerance selects the earliest point
                                                        // whose value equals the maximum, so for values 5,
                                                        // 9, 9 the first 9 is chosen.
                                                        return points.First(p => Math.Abs(p.Value - max) < 0.001);
                                                    });

            // At the same time, stagger the tooltips so they don't overlap.
            var offsets = new[]
            {
                Tuple.Create(PlacementMode.Top, -10d),
                Tuple.Create(PlacementMode.Bottom, 10d),
            };

            int index2 = 0;
            // Series labels are added to the tooltips only when more than one series has a marker;
            // a single marker shows just its value.
            bool showLabel = maxPoints.Count > 1;
            // Markers are handled from highest to lowest value, so the tooltip placement below
            // alternates by rank: the highest goes above, the second below, the third above again.
            foreach (var pair in maxPoints.OrderByDescending(pair => pair.Value.Value))
            {
                // Top/Left alignment lets the Margin act as absolute coordinates inside the grid.
                var ellipse = new Ellipse { Width = 14, Height = 14, Stroke = new SolidColorBrush(pair.Key.Color), StrokeThickness = 2,
                                            Fill = new SolidColorBrush(Colors.Transparent),
                                            VerticalAlignment = VerticalAlignment.Top,
                                            HorizontalAlignment = HorizontalAlignment.Left };

                // Half the ellipse size (7 px each way) is subtracted from the data point's pixel
                // position so the circle is centred on it.
                var offsetX = ellipse.Width / 2;
                var offsetY = ellipse.Height / 2;

                TimeSpanDataPoint highlightPoint = pair.Value;
                // Thickness is used here only to carry an (x, y) pixel pair for the point's time
                // and value.
                Thickness point = new Thickness(ParentGraph.ValueToX(highlightPoint.Time), ParentGraph.ValueToY(highlightPoint.Value), 0, 0);

                Thickness limit = new Thickness(point.Left - offsetX, point.Top - offsetY, 0, 0);

                ellipse.Margin = limit;

                _highlightsGrid.Children.Add(ellipse);

                // Values are rounded to whole numbers, so a value of 12.6 on a series labelled A
                // reads "A: 13".
                string label = showLabel ? $"{pair.Key.Label}: {highlightPoint.Value:F0}" : $"{highlightPoint.Value:F0}";

                // Index 0, 2, 4… get Top with a -10 offset, and 1, 3, 5… get Bottom with a +10
                // offset.
                var offset = offsets[index2 % offsets.Length];
                ellipse.ToolTip = new ToolTip { Content = label,
                                                Placement = offset.Item1,
                                                VerticalOffset = offset.Item2,
                                                PlacementTarget = ellipse
                                              };
                ToolTip tt = (ToolTip)ellipse.ToolTip;
                // The tooltip is opened in code and told to stay open, so it shows without
                // hovering and is closed only by ClearHighlightGrid.
                tt.IsOpen = true;
                tt.StaysOpen = true;

                index2++;
            }
            timer.Stop();
        }

        /// <summary>
        /// Closes the marker tooltips and empties the grid; it is a no-op before the template has
        /// been applied.
        /// </summary>
        private void ClearHighlightGrid()
        {
            if (_highlightsGrid == null)
            {
                return;
            }

            if (_highlightsGrid.Children.Count > 0)
            {
                // Each ellipse this class adds carries a ToolTip, and the cast relies on that.
                // StaysOpen is cleared and IsOpen set false before detaching, undoing what Redraw
                // set.
                foreach (object child in _highlightsGrid.Children)
                {
                    if (child is Ellipse ellipse)
                    {
                        ToolTip toolTip = (ToolTip)ellipse.ToolTip;
                        toolTip.StaysOpen = false;
                        toolTip.IsOpen = false;
                        ellipse.ToolTip = null;
                    }
                }
            }

            // Removes every child of the grid, ellipse or not.
            _highlightsGrid.Children.Clear();
        }

        public double SpanWidth
        {
            get { return (double) GetValue(SpanWidthProperty); }
            set { SetValue(SpanWidthProperty, value); }
        }
        public override void UpdateHorizontal()
        {
            Redraw();
        }
        public override void UpdateVertical()
        {
            Redraw();
        }
        /// <summary>
        /// Falls back to 500 pixels when there is no parent graph yet.
        /// </summary>
        public double GraphWidth => ParentGraph?.GraphWidth ?? 500;
        /// <summary>
        /// GraphWidth is a plain computed property, so bindings are told about it by hand before
        /// the control is resized to the new width and redrawn.
        /// </summary>
        protected override void GraphWidthChanged()
        {
            NotifyPropertyChanged("GraphWidth");
            Width = GraphWidth;
            Redraw();
        }
        /// <summary>
        /// Only locates the grid. The first actual draw comes from OnLoaded or a later property
        /// change, because Redraw needs the grid.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _highlightsGrid = GetTemplateChild("PART_HighlightsGrid") as Grid;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public static readonly DependencyProperty DataPointsProperty;
        public static readonly DependencyProperty LeftMostPointProperty;

        public static readonly DependencyProperty SpanWidthProperty;
        public static readonly DependencyProperty DisplayColorProperty;
        public static readonly DependencyProperty ComputedBorderBrushProperty;
        public static readonly DependencyProperty ComputedBackgroundProperty;
        public static readonly DependencyProperty ComputedMarginProperty;
        public static readonly DependencyProperty HighlightTextProperty;
        public static readonly DependencyProperty NotifyExceptionActionProperty;
        private Grid _highlightsGrid;
    }

    /// <summary>
    /// Orders points by their Time only; the binary searches in Redraw use it, so lists must be
    /// sorted by time in the same order.
    /// </summary>
    public class TimeSpanDataPointByTimeComparer : Comparer<TimeSpanDataPoint>
    {
        public override int Compare(TimeSpanDataPoint x, TimeSpanDataPoint y)
        {
            return x.Time.CompareTo(y.Time);
        }
    }

    /// <summary>
    /// Orders points by Value only, ignoring Time.
    /// </summary>
    public class TimeSpanDataPointByValueConverter : Comparer<TimeSpanDataPoint>
    {
        public override int Compare(TimeSpanDataPoint x, TimeSpanDataPoint y)
        {
            return x.Value.CompareTo(y.Value);
        }
    }
}
