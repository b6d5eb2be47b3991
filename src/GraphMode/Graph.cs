using Galroza.GraphMode.Axes;
using Galroza.GraphMode.Parts;
using Galroza.GraphMode.Strategy;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Galroza.GraphMode
{
    /// <summary>
    /// Child elements declared in XAML go into Parts.
    /// </summary>
    [ContentProperty("Parts")]
    [TemplatePart(Name = "PART_GridLines", Type = typeof(LinesGrid))]
    [TemplatePart(Name = "PART_YAxisLabels", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_XAxisLabels", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_LayoutRoot", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_GraphScroller", Type = typeof(ScrollViewer))]
    [TemplatePart(Name = "PART_GraphCanvas", Type = typeof(Canvas))]
    public class Graph : Control, INotifyPropertyChanged
    {
        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register("YAxis", typeof(DoubleAxis), typeof(Graph),
            new PropertyMetadata(null, YAxisProperty_Changed));

        public event EventHandler GraphWidthChanged;

        private LinesGrid _gridLines;

        private Grid _layoutRoot;

        private ScrollViewer _graphScroller;

        /// <summary>
        /// Set in Loaded. It is one of the conditions in ReadyToDraw.
        /// </summary>
        private bool _graphLoaded = false;

        /// <summary>
        /// Time at the right edge, updated by scrolling. A resize re-scrolls to it.
        /// </summary>
        private TimeSpan _rightMostValue;

        /// <summary>
        /// These flags stop value-changed listeners from being attached twice. They are cleared
        /// when the axis is replaced or the graph unloads, so Loaded can attach them again.
        /// </summary>
        private bool _yAxisListenersSet = false;
        private bool _xAxisListenersSet = false;

        static Graph()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Graph), new FrameworkPropertyMetadata(typeof(Graph)));
        }

        // Handle YAxis change
        private static void YAxisProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graph = (Graph)d;

            if (e.OldValue is DoubleAxis oldAxis)
            {
                // Unbind any dependency properties
                DependencyPropertyListening.RemoveValueChangedListener(oldAxis, DoubleAxis.ShowLabelProperty, graph.OnYAxisShowLabelChanged);
                graph._yAxisListenersSet = false;
            }

            if (e.NewValue is DoubleAxis newAxis)
            {
                newAxis.Type = AxisType.Y;
                newAxis.SetParentGraph(graph);
                // Y span changes redraw the vertical parts.
                newAxis.VisibleSpanChanged += (axisParam, oldVal, newVal) => graph.NotifyYAxisChanged();
                AddYAxisListeners(graph, newAxis);
            }
        }

        private static void AddYAxisListeners(Graph graph, DoubleAxis axis)
        {
            // Bind to changes in dependency properties
            if (!graph._yAxisListenersSet)
            {
                DependencyPropertyListening.AddValueChangedListener(axis, DoubleAxis.ShowLabelProperty, graph.OnYAxisShowLabelChanged);
                graph._yAxisListenersSet = true;
            }
        }

        private void OnYAxisShowLabelChanged(object sender, EventArgs e)
        {
            DoubleAxis axis = (DoubleAxis)sender;
            // 75 px leaves room for the label, and 50 px matches the initial width set in the
            // constructor.
            YAxisWidth = axis.ShowLabel ? new GridLength(75) : new GridLength(50);
        }

        public DoubleAxis YAxis
        {
            get { return (DoubleAxis)GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register("XAxis", typeof(TimeSpanAxis), typeof(Graph),
            new PropertyMetadata(null, XAxisProperty_Changed));

        public static readonly DependencyProperty XAxisHeightProperty = DependencyProperty.Register("XAxisHeight", typeof(GridLength), typeof(Graph), new PropertyMetadata());

        public static readonly DependencyProperty YAxisWidthProperty = DependencyProperty.Register("YAxisWidth", typeof(GridLength), typeof(Graph), new PropertyMetadata());

        // Dependencypropertychanged event handler for XAxisProperty
        private static void XAxisProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graph = (Graph)d;

            if (e.OldValue is TimeSpanAxis oldAxis)
            {
                // Unbind from any dependency listeners
                DependencyPropertyListening.RemoveValueChangedListener(oldAxis, TimeSpanAxis.InternalWidthProperty, OnXaxisWidthChanged);
                DependencyPropertyListening.RemoveValueChangedListener(oldAxis, TimeSpanAxis.ShowLabelProperty, graph.OnXaxisShowLabelChanged);
                // The old axis no longer drives redraws of this graph.
                oldAxis.VisibleSpanChanged -= graph.AxisOnVisibleSpanChanged;
                graph._xAxisListenersSet = false;
            }

            if (e.NewValue is TimeSpanAxis newAxis)
            {
                newAxis.Type = AxisType.X;

                newAxis.SetParentGraph(graph);
                newAxis.VisibleSpanChanged += graph.AxisOnVisibleSpanChanged;
                AddXAxisListeners(graph, newAxis);
            }
        }

        private static void AddXAxisListeners(Graph graph, TimeSpanAxis axis)
        {
            if (!graph._xAxisListenersSet)
            {
                // Bind to any dependency property changes
                DependencyPropertyListening.AddValueChangedListener(axis,
                            TimeSpanAxis.InternalWidthProperty, OnXaxisWidthChanged);
                DependencyPropertyListening.AddValueChangedListener(axis,
                    TimeSpanAxis.ShowLabelProperty, graph.OnXaxisShowLabelChanged);

                // Points the axis back at this graph whenever listeners are re-attached, including
                // on Loaded.
                axis.SetParentGraph(graph);
                graph._xAxisListenersSet = true;
            }
        }

        // If ShowLabel changes on the xaxis, we need to know so we can set the correct height for the labels row
        private void OnXaxisShowLabelChanged(object sender, EventArgs e)
        {
            TimeSpanAxis axis = (TimeSpanAxis)sender;
            // 45 px leaves room for the label, and 20 px matches the initial height.
            XAxisHeight = axis.ShowLabel ? new GridLength(45) : new GridLength(20);
        }

        public GridLength XAxisHeight
        {
            get { return (GridLength)GetValue(XAxisHeightProperty); }
            set { SetValue(XAxisHeightProperty, value); }
        }

        public GridLength YAxisWidth
        {
            get { return (GridLength)GetValue(YAxisWidthProperty); }
            set { SetValue(YAxisWidthProperty, value); }
        }

        private void AxisOnVisibleSpanChanged(IAxis<TimeSpan, TimeSpan> axis, TimeSpan oldValue, TimeSpan newValue)
        {
            // A zero or negative span cannot be drawn, so it is ignored.
            if (newValue.Ticks > 0L)
            {
                NotifyXAxisChanged();
            }
        }

        /// <summary>
        /// Static, so one delegate serves any axis. The graph is found through the axis and skipped
        /// while the axis is unloaded.
        /// </summary>
        private static void OnXaxisWidthChanged(object sender, EventArgs e)
        {
            TimeSpanAxis xAxis = (TimeSpanAxis)sender;

            // Every time the width changes, we should just redraw everything
            if (xAxis.ParentGraph != null)
            {
                Graph graph = xAxis.ParentGraph;
                graph.NotifyGraphWidthChanged();
                graph.UpdateGridlines();
            }
        }

        public TimeSpanAxis XAxis
        {
            get { return (TimeSpanAxis)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        /// <summary>
        /// A metadata default is one instance shared by every Graph.
        /// </summary>
        public static readonly DependencyProperty ScrollingStrategyProperty = DependencyProperty.Register("ScrollingStrategy",
            typeof(IScrollingStrategy), typeof(Graph),
            new PropertyMetadata(new PreExerciseScrollingStrategy(), ScrollingStrategyProperty_Changed));

        private static void ScrollingStrategyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graph = (Graph)d;
            (e.NewValue as IScrollingStrategy)?.SetGraph(graph);
            // Assigning a strategy scrolls right away.
            graph.Scroll();
        }

        public IScrollingStrategy ScrollingStrategy
        {
            get { return (IScrollingStrategy)GetValue(ScrollingStrategyProperty); }
            set { SetValue(ScrollingStrategyProperty, value); }
        }

        public static readonly DependencyProperty PartsProperty = DependencyProperty.Register("Parts", typeof(ObservableCollection<GraphPartBase>), typeof(Graph),
            new PropertyMetadata(null, (d, e) => ((Graph)d).OnPartsChanged((ObservableCollection<GraphPartBase>)e.OldValue, (ObservableCollection<GraphPartBase>)e.NewValue)));

        public static readonly DependencyProperty WidthStrategyProperty = DependencyProperty.Register("WidthStrategy", typeof(IWidthStrategy), typeof(Graph),
            new PropertyMetadata(null, WidthStrategyProperty_Changed));

        private static void WidthStrategyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graph = (Graph)d;
            if (e.NewValue is IWidthStrategy strategy)
            {
                strategy.SetGraph(graph);
                graph.NotifyGraphWidthChanged();
            }
        }

        public IWidthStrategy WidthStrategy
        {
            get { return (IWidthStrategy)GetValue(WidthStrategyProperty); }
            set { SetValue(WidthStrategyProperty, value); }
        }

        public ObservableCollection<GraphPartBase> Parts
        {
            get { return (ObservableCollection<GraphPartBase>)GetValue(PartsProperty); }
            set { SetValue(PartsProperty, value); }
        }

        public static readonly DependencyProperty OverlaysProperty = DependencyProperty.Register("Overlays",
            typeof(ObservableCollection<UIElement>), typeof(Graph), new PropertyMetadata(null));

        public ObservableCollection<UIElement> Overlays
        {
            get { return (ObservableCollection<UIElement>)GetValue(OverlaysProperty); }
            set { SetValue(OverlaysProperty, value); }
        }

        private TimeSpan RightMostValue
        {
            get => _rightMostValue;
            set
            {
                _rightMostValue = value;
                NotifyPropertyChanged(nameof(RightMostValue));
            }
        }

        public double GraphWidth
        {
            get
            {
                // Falls back to 500 when there is no strategy, the strategy is not ready, or it
                // reports a non-positive width.
                if (WidthStrategy != null && WidthStrategy.IsReady())
                {
                    double width = WidthStrategy.DetermineWidth();
                    if (width > 0)
                    {
                        return width;
                    }
                }

                // Fallback when we're not ready to determine width
                return 500;
            }
        }

        public Graph()
        {
            // Set the graph to "parts" which is an empty array of parts to start, or else we
            // have OnPartsChanged not get fired until the array is populated.
            Parts = new ObservableCollection<GraphPartBase>();
            Overlays = new ObservableCollection<UIElement>();

            Loaded += Graph_Loaded;
            // Drops the axis listeners and resets the flags, so Graph_Loaded attaches them again.
            Unloaded += (sender, args) =>
            {
                if (XAxis != null)
                {
                    DependencyPropertyListening.RemoveValueChangedListener(XAxis,
                        TimeSpanAxis.InternalWidthProperty, OnXaxisWidthChanged);
                    DependencyPropertyListening.RemoveValueChangedListener(XAxis,
                        TimeSpanAxis.ShowLabelProperty, OnXaxisShowLabelChanged);
                    _xAxisListenersSet = false;
                }
                if (YAxis != null)
                {
                    DependencyPropertyListening.RemoveValueChangedListener(YAxis, DoubleAxis.ShowLabelProperty, OnYAxisShowLabelChanged);
                    _yAxisListenersSet = false;
                }
            };

            // Initial sizes match the no-label values used by the ShowLabel handlers.
            XAxisHeight = new GridLength(20);
            YAxisWidth = new GridLength(50);
        }

        // Handle the Loaded event.  This just means that we are ready to listen for dependency property changes
        // and redraw the graph in response
        private void Graph_Loaded(object sender, RoutedEventArgs e)
        {
            _graphLoaded = true;
            if (XAxis != null)
            {
                AddXAxisListeners(this, XAxis);
            }
            if (YAxis != null)
            {
                AddYAxisListeners(this, YAxis);
            }

            // Vertical updates run before horizontal ones, then width listeners are told, then
            // gridlines are rebuilt.
            UpdateVertical();
            UpdateHorizontal();
            NotifyGraphWidthChanged();
            UpdateGridlines();
        }

        // Redraws the parts of the graph that need it after movement on the horizontal axis
        public void UpdateHorizontal()
        {
            if (!ReadyToDraw)
            {
                return;
            }

            // Width listeners are notified even when Parts is null.
            NotifyGraphWidthChanged();

            // Walk the Parts collection, and call updatehorizontal on each element
            if (Parts == null)
            {
                return;
            }

            foreach (GraphPartBase p in Parts)
            {
                p.UpdateHorizontal();
            }

            // ReadyToDraw guarantees that XAxis is set here.
            XAxis.Refresh();
        }

        // Redraws the parts of the graph that need it after vertical movement
        public void UpdateVertical()
        {
            if (!ReadyToDraw)
            {
                return;
            }

            UpdateGridlines();

            if (Parts == null)
            {
                return;
            }

            // Walk the Parts collection, and call updatevertical on each element
            foreach (GraphPartBase p in Parts)
            {
                p.UpdateVertical();
            }
        }

        private void UpdateGridlines()
        {
            // A zero column count would make the column width infinite.
            if (XAxis == null || XAxis.NumColumns == 0 || _gridLines == null)
            {
                return;
            }

            _gridLines.Height = GetUsableHeight();
            // For example, 600 px over 12 columns gives 50 px per column.
            double columnWidth = GetUsableWidth() / XAxis.NumColumns;
            _gridLines.ColumnWidth = columnWidth;

            _gridLines.RecreateLines();
        }

        // React to the Parts collection's being swapped out
        private void OnPartsChanged(ObservableCollection<GraphPartBase> oldValue, ObservableCollection<GraphPartBase> newValue)
        {
            if (oldValue != null)
            {
                // Remove the event handler for when a new item is added to the parts collection
                oldValue.CollectionChanged -= OnPartsCollectionChanged;
            }
            if (newValue != null)
            {
                // Watch for new parts being added to the collection
                newValue.CollectionChanged += OnPartsCollectionChanged;

                // Parts already in the new collection are adopted before the redraw.
                foreach (GraphPartBase part in newValue)
                {
                    part.SetParentGraph(this);
                }

                UpdateHorizontal();
                UpdateVertical();
            }

        }

        // Respond to the Parts collection changing
        // Specifically, we need to redraw the part if a part is added
        // We also need to hook the ValueChanged event of the dependency property the part listens to
        private void OnPartsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //Only add items. Don't care about removal, since we redraw the entire set of parts every time it happens now.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (GraphPartBase part in e.NewItems)
                {
                    part.SetParentGraph(this);
                }
            }

            UpdateHorizontal();
            UpdateVertical();
        }


        // Performs scrolling, and then updates the axis and parts if necessary
        public void Scroll()
        {
            if (ScrollingStrategy == null)
            {
                return;
            }

            TimeSpan scrollTo = ScrollingStrategy.GetScrollFocusPoint();
            UpdateScrollPositions(scrollTo);
        }

        private void UpdateScrollPositions(TimeSpan scrollTo)
        {
            // Account for the width of the current time column.
            // This way, we take the edge of the current window instead of the left edge, and all is well.
            if (!IsLoaded || XAxis.CurrentTimeColumn == 0 || XAxis.NumColumns == 0 || XAxis.VisibleSpan == TimeSpan.Zero)
            {
                return;
            }

            // ratio compares the focus point to the right edge of the current-time column. For
            // example, 630 against 600 gives 1.05 and scrolls by 30 px, while 590 gives 0.983 and
            // does not scroll.
            double location = ValueToX(scrollTo);

            double fullWidth = ValueToX(XAxis.VisibleSpan.DivideByInt(XAxis.NumColumns).MultiplyByInt(XAxis.CurrentTimeColumn));
            double ratio = location / fullWidth;

            // We want to avoid as many redraws as possible during the exercise, since that impacts performance.
            // If the current point is not greater than some ratio to the end of the graph,
            // we don't need to move the horizontal scroll position.
            if (ratio < 0.985)
            {
                return;
            }

            // Remember that the scrollviewer will automatically adjust the horizontal value based on the width minus the viewport.
            _graphScroller.ScrollToHorizontalOffset(location - fullWidth);
            // Keeps the axis labels in step with the graph.
            XAxis.Scroll(location - fullWidth);
        }

        // Handle resize by redrawing the graph
        // Also, scroll if necessary.
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            NotifyGraphWidthChanged();

            UpdateHorizontal();
            UpdateVertical();

            // Re-scroll if necessary
            if (ReadyToDraw)
            {
                // Only a non-zero right-most value within the visible span triggers a re-scroll.
                if (RightMostValue.Ticks != 0L && RightMostValue <= XAxis.VisibleSpan)
                {
                    UpdateScrollPositions(RightMostValue);
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _gridLines = GetTemplateChild("PART_GridLines") as LinesGrid;

            _layoutRoot = GetTemplateChild("PART_LayoutRoot") as Grid;

            _graphScroller = GetTemplateChild("PART_GraphScroller") as ScrollViewer;
            if (_graphScroller != null)
            {
                _graphScroller.ScrollChanged += HandleScrollChanged;
            }

            NotifyGraphWidthChanged();

        }

        ///  Here we process scrolling by delegating to axes as well as checking if we need to do
        /// everything over again for the right column of data.
        private void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender != _graphScroller)
            {
                //We're getting excess calls here, presumably due to some element scrolling internally, maybe the pointer.
                return;
            }

            //The minimum we need to do is update the xaxis, which has to draw backgrounds and time dividers.
            XAxis.Scroll(e.HorizontalOffset);

            //If we've actually moved, update the right column of readings.
            if (e.HorizontalOffset > 0)
            {
                // A zero offset leaves RightMostValue unchanged.
                RightMostValue = GetRightMostVisibleTime(XAxis.VisibleSpan);
            }
        }

        /// <summary>
        /// Requires the template to be applied. Row 0 is the top gutter.
        /// </summary>
        internal double GetTopGutterHeight()
        {
            return _layoutRoot.RowDefinitions[0].ActualHeight;
        }

        internal double GetUsableHeight()
        {
            // Row 1 is the plotting area. It is 500 before the template is applied, matching the
            // GraphWidth fallback.
            return _layoutRoot?.RowDefinitions[1].ActualHeight ?? 500;
        }

        /// <summary>
        /// Requires the template to be applied. Column 0 is the left gutter.
        /// </summary>
        internal double GetLeftGutterWidth()
        {
            return _layoutRoot.ColumnDefinitions[0].ActualWidth;
        }

        internal double GetUsableWidth()
        {
            return _layoutRoot?.ColumnDefinitions[1].ActualWidth ?? 500;
        }

        // Convert a Y value to the appropriate Y coordinate with the current axis
        public double ValueToY(double value)
        {
            return YAxis.ValueToCoordinate(value, YAxis.VisibleSpan);
        }

        // Helper function to determine what time is just past the right edge
        private TimeSpan GetRightMostVisibleTime(TimeSpan useThisTimeSpan)
        {
            return XToValue(GetRightMostVisibleXCoordinate(), useThisTimeSpan);
        }

        // Helper function to determine what X coordinate is just past the right edge of the graph
        private double GetRightMostVisibleXCoordinate()
        {
            // For example, 600 px with current-time column 9 of 12 gives 450 px, which is added to
            // the scroll offset.
            double graphWidth = GetUsableWidth();

            //If we have a time column specified
            if (XAxis.CurrentTimeColumn != 0 && XAxis.NumColumns != 0)
            {
                graphWidth =
                     (graphWidth * XAxis.CurrentTimeColumn) / XAxis.NumColumns;
            }

            //We start at the horizontal offset, and add enough space for the value we want to retrieve
            return _graphScroller.HorizontalOffset + graphWidth;
        }

        // Convert an X coordinate to the appropriate time value with the given axis
        public TimeSpan XToValue(double xCoordinate)
        {
            return XAxis.CoordinateToValue(xCoordinate, XAxis.VisibleSpan);
        }

        // Convert an X coordinate to the appropriate time value with an overridable timespan
        private TimeSpan XToValue(double xCoordinate, TimeSpan visibleTimeSpan)
        {
            return XAxis.CoordinateToValue(xCoordinate, visibleTimeSpan);
        }

        // Convert a time value to the appropriate X coordinate with the current axis
        public double ValueToX(TimeSpan value)
        {
            return XAxis.ValueToCoordinate(value, XAxis.VisibleSpan);
        }

        private void NotifyYAxisChanged()
        {
            UpdateVertical();
        }

        private void NotifyXAxisChanged()
        {
            UpdateHorizontal();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void NotifyGraphWidthChanged()
        {
            GraphWidthChanged?.Invoke(this, new EventArgs());
            NotifyPropertyChanged(nameof(GraphWidth));
        }

        /// <summary>
        /// Drawing needs a loaded graph, both axes, and a positive span on each.
        /// </summary>
        private bool ReadyToDraw => _graphLoaded && XAxis != null && XAxis.VisibleSpan > TimeSpan.Zero && YAxis != null &&
                                    YAxis.VisibleSpan > 0;
    }
}
