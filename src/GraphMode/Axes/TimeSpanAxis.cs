/*
 * A WPF control that draws minute:second labels under a graph and converts between screen
 * coordinates and TimeSpan values. Changes to VisibleSpan, NumColumns, CurrentTimeColumn or
 * PaddingColumns go through Refresh, which redraws the labels into the templated stack panel and
 * may ask the parent graph to scroll. Drawing needs both the parent graph, given through
 * SetParentGraph, and the PART_Labels panel found in OnApplyTemplate; until both exist it returns
 * without doing anything. Loaded and Unloaded detach and reattach the ImportantValues handler and
 * hold the parent graph aside while the control is out of the tree. Coordinate conversions scale
 * linearly by the parent graph's usable width or height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Galroza.Util.Extensions;


namespace Galroza.GraphMode.Axes
{
    /// <summary>
    /// Graph component for rendering and keeping track of TimeSpan axes
    /// </summary>
    [TemplatePart(Name = "PART_Labels", Type = typeof(VirtualizingStackPanel))]
    [TemplatePart(Name = "PART_Scroller", Type = typeof(ScrollViewer))]
    public class TimeSpanAxis : Control, IAxis<TimeSpan, TimeSpan>, ISetParentGraph
    {
        #region Properties

        /// <summary>
        /// Collection of values that should be marked with a significant vertical line
        /// </summary>
        public static readonly DependencyProperty ImportantValuesProperty =
            DependencyProperty.Register("ImportantValues", typeof(ObservableCollection<TimeSpan>),
                typeof(TimeSpanAxis), new PropertyMetadata(null, ImportantValuesProperty_Changed));

        /// <summary>
        /// Determines if the label for this axis should be shown or not
        /// </summary>
        public static readonly DependencyProperty ShowLabelProperty =
            DependencyProperty.Register("ShowLabel", typeof(bool), typeof(TimeSpanAxis), new PropertyMetadata(false));
     
        /// <summary>
        /// Label for this axis
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(TimeSpanAxis), new PropertyMetadata(null));
        
        /// <summary>
        /// Length of time covered by the Graph
        /// </summary>
        public static readonly DependencyProperty VisibleSpanProperty =
            DependencyProperty.Register("VisibleSpan", typeof(TimeSpan), typeof(TimeSpanAxis),
                new PropertyMetadata(default(TimeSpan), VisibleSpanProperty_Changed));

        /// <summary>
        /// Number of columns that can fit
        /// </summary>
        public static readonly DependencyProperty NumColumnsProperty =
            DependencyProperty.Register("NumColumns", typeof(int), typeof(TimeSpanAxis), new PropertyMetadata(0,
                (o, args) =>
                {
                    // A new column count changes both the label width and the column span, so the
                    // labels are rebuilt and the graph is scrolled again.
                    TimeSpanAxis axis = (TimeSpanAxis)o;
                    axis.Refresh();
                }));

        /// <summary>
        /// Index of column that represents the current time
        /// </summary>
        public static readonly DependencyProperty CurrentTimeColumnProperty =
            DependencyProperty.Register("CurrentTimeColumn", typeof(int), typeof(TimeSpanAxis), new PropertyMetadata(0,
                (o, args) =>
                {
                    TimeSpanAxis axis = (TimeSpanAxis)o;
                    axis.Refresh();
                }));

        /// <summary>
        /// A number of (sometimes) necessary columns to allow the axis to scroll with the graph
        /// </summary>
        public static readonly DependencyProperty PaddingColumnsProperty =
            DependencyProperty.Register("PaddingColumns", typeof(int), typeof(TimeSpanAxis), new PropertyMetadata(1,
                (o, args) =>
                {
                    TimeSpanAxis axis = (TimeSpanAxis)o;
                    axis.Refresh();
                }));

        /// <summary>
        /// The width of the LabelRoot, or internal scrolling content panel
        /// </summary>
        public static readonly DependencyProperty InternalWidthProperty =
            DependencyProperty.Register("InternalWidth", typeof(double), typeof(TimeSpanAxis), new PropertyMetadata(0.0));

        /// <summary>
        /// Holds one TextBlock per column, reused across redraws; it stays null until the template
        /// is applied, and until then DrawXAxisLabels is a no-op.
        /// </summary>
        private VirtualizingStackPanel _labelRoot;
        private ScrollViewer _scroller;
        /// <summary>
        /// Keeps the parent graph while the control is unloaded, so that Loaded can restore it
        /// unless a new parent was set in the meantime.
        /// </summary>
        private Graph _unloadedParentGraph;

        /// <summary>
        /// WPF update callback
        /// </summary>
        private static void ImportantValuesProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeSpanAxis axis = (TimeSpanAxis)d;
            // Unhooking the old collection stops it from redrawing this axis once it has been
            // replaced; hooking the new one makes any add or remove redraw the labels.
            if (e.OldValue != null)
            {
                ((ObservableCollection<TimeSpan>)e.OldValue).CollectionChanged -= axis.HandleImportantValuesChanged;
            }

            if (e.NewValue != null)
            {
                ((ObservableCollection<TimeSpan>)e.NewValue).CollectionChanged += axis.HandleImportantValuesChanged;
            }
        }
        
        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public bool ShowLabel
        {
            get { return (bool)GetValue(ShowLabelProperty); }
            set { SetValue(ShowLabelProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public ObservableCollection<TimeSpan> ImportantValues
        {
            get { return (ObservableCollection<TimeSpan>)GetValue(ImportantValuesProperty); }
            set { SetValue(ImportantValuesProperty, value); }
        }

        /// <summary>
        /// WPF update callback
        /// </summary>
        private static void VisibleSpanProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeSpanAxis axis = d as TimeSpanAxis;
            // Labels are redrawn before subscribers hear of the change, so handlers see the new
            // layout.
            axis.Refresh();
            if (axis.VisibleSpanChanged != null)
            {
                axis.VisibleSpanChanged.Invoke(axis, (TimeSpan)e.OldValue, (TimeSpan)e.NewValue);
                if (axis._labelRoot != null)
                {
                    // InternalWidth is updated here only when at least one handler is attached;
                    // DrawXAxisLabels also sets it at the end of each full redraw.
                    axis.InternalWidth = axis._labelRoot.ActualWidth;
                }
            }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public TimeSpan VisibleSpan
        {
            get { return (TimeSpan)GetValue(VisibleSpanProperty); }
            set { SetValue(VisibleSpanProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public int NumColumns
        {
            get { return (int)GetValue(NumColumnsProperty); }
            set { SetValue(NumColumnsProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public int CurrentTimeColumn
        {
            get { return (int)GetValue(CurrentTimeColumnProperty); }
            set { SetValue(CurrentTimeColumnProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public double InternalWidth
        {
            get { return (double)GetValue(InternalWidthProperty); }
            set { SetValue(InternalWidthProperty, value); }
        }

        /// <summary>
        /// Proxy for the DependencyProperty
        /// </summary>
        public int PaddingColumns
        {
            get { return (int)GetValue(PaddingColumnsProperty); }
            set { SetValue(PaddingColumnsProperty, value); }
        }
        #endregion

        public void SetParentGraph(Graph parentGraph)
        {
            ParentGraph = parentGraph;
        }

        public TimeSpanAxis()
        {
            // Clearing ParentGraph while unloaded makes VisibleCoordinateLength return 0 and stops
            // label drawing until Loaded runs again.
            Unloaded += (s, e) =>
            {
                if (ImportantValues != null)
                {
                    ImportantValues.CollectionChanged -= HandleImportantValuesChanged;
                }

                _unloadedParentGraph = ParentGraph;
                ParentGraph = null;
            };
            Loaded += (s, e) =>
            {
                if (ImportantValues != null)
                {
                    // Removing before adding leaves exactly one subscription, even if the property
                    // callback already hooked this collection or Loaded fires more than once.
                    ImportantValues.CollectionChanged -= HandleImportantValuesChanged;
                    ImportantValues.CollectionChanged += HandleImportantValuesChanged;
                }

                // A parent set while unloaded takes precedence over the one that was saved.
                if (ParentGraph == null)
                {
                    ParentGraph = _unloadedParentGraph;
                }
                _unloadedParentGraph = null;
                DrawXAxisLabels();
            };
        }

        internal void Refresh()
        {
            DrawXAxisLabels();
            if (ParentGraph != null)
            {
                // Scrolling is skipped for a zero or negative span.
                if (VisibleSpan.Ticks > 0)
                {
                    ParentGraph.Scroll();
                }
            }
        }

        private void HandleImportantValuesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DrawXAxisLabels();
        }

        private void DrawXAxisLabels()
        {
            if (ParentGraph == null || _labelRoot == null)
            {
                return;
            }

            // These guards keep the divisions below from dividing by zero; a CurrentTimeColumn of
            // 0 is also treated as not yet ready.
            if (NumColumns == 0 || CurrentTimeColumn == 0 || VisibleSpan.Ticks == 0)
            {
                return;
            }
            
            double width = ParentGraph.GetUsableWidth() / NumColumns;

            ComponentResourceKey key = new ComponentResourceKey(typeof(Graph), "XAxisTextBlock");

            TimeSpan columnSpan = VisibleSpan.DivideByInt(NumColumns);

            // This is the time from the current-time column, less padding, to the right edge. For
            // example, VisibleSpan 60 s and NumColumns 6 give a columnSpan of 10 s; with
            // CurrentTimeColumn 4 and PaddingColumns 1, it is 6 - (4 - 1) = 3 columns, or 30 s.
            TimeSpan scroll_diff = columnSpan.MultiplyByInt(NumColumns - (CurrentTimeColumn - PaddingColumns));

            bool isFirst = false;

            TimeSpan horizontalMaximum = ImportantValues != null && ImportantValues.Any() ? ImportantValues.Max() : default(TimeSpan);
            horizontalMaximum += scroll_diff;
            TimeSpan widthMaximum = VisibleSpan + scroll_diff;
            // The last label is the larger of the visible span and the largest important value,
            // each shifted by scroll_diff. Continuing the example with no important values: max(60
            // + 30, 0 + 30) = 90 s, so the loop below makes labels at 0, 10, …, 90, eleven in all,
            // because the bound is inclusive.
            TimeSpan max = new[] {widthMaximum, horizontalMaximum}.Max();

            // Existing TextBlocks are reused in order. New ones are created and appended only
            // after the current children run out, which avoids rebuilding the panel on every
            // refresh.
            IEnumerator enumerator = _labelRoot.Children.GetEnumerator();
            bool isEnumeratorEnded = false;
            int i = 0;
            for (TimeSpan zero = new TimeSpan(0); zero <= max; zero += columnSpan)
            {
                TextBlock block;
                if (!isEnumeratorEnded)
                {
                    if (enumerator.MoveNext())
                    {
                        block = (TextBlock) enumerator.Current;
                    }
                    else
                    {
                        isEnumeratorEnded = true;
                        block = new TextBlock();
                    }
                }
                else
                {
                    block = new TextBlock();
                }

                block.Style = FindResource(key) as Style;
                block.Width = width;
                block.Height = 28;
                // Labels use the minutes and seconds parts of the value, so 70 s shows as "1:10".
                block.Text = zero.Ticks < 0 ? "" : zero.ToString(@"m\:ss");
                // Only the first block gets a left margin: the gutter width less 30 less half a
                // column. For example, a gutter of 80 and a width of 40 give a margin of 30.
                if (!isFirst)
                {
                    block.Margin = new Thickness(ParentGraph.GetLeftGutterWidth() - 30 - width / 2, 0, 0, 0);
                    isFirst = true;
                }

                if (isEnumeratorEnded)
                {
                    _labelRoot.Children.Add(block);
                }

                i++;
            }

            // When fewer columns are needed than last time, the surplus children at the end are
            // removed, so the panel holds exactly labelCount blocks.
            int labelCount = i;
            if (_labelRoot.Children.Count > labelCount)
            {
                _labelRoot.Children.RemoveRange(labelCount, _labelRoot.Children.Count - labelCount);
            }
            // ActualWidth reflects the last layout pass, so blocks added just now may not be
            // counted yet.
            InternalWidth = _labelRoot.ActualWidth;
        }

        /// <summary>
        /// Selects whether VisibleCoordinateLength uses the graph's usable width or height. An
        /// unset value is X.
        /// </summary>
        public AxisType Type { private get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _labelRoot = GetTemplateChild("PART_Labels") as VirtualizingStackPanel;
            _scroller = GetTemplateChild("PART_Scroller") as ScrollViewer;
            if (_labelRoot != null)
            {
                // The panel may not be measured yet at this point, in which case ActualWidth is 0.
                InternalWidth = _labelRoot.ActualWidth;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Clearing first forces every block to be recreated at the new column width, instead
            // of being reused.
            ClearXAxisLabels();
            DrawXAxisLabels();
        }

        private void ClearXAxisLabels()
        {
            if (_labelRoot != null)
            {
                _labelRoot.Children.Clear();
            }
        }

        static TimeSpanAxis()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeSpanAxis), new FrameworkPropertyMetadata(typeof(TimeSpanAxis)));
        }

        public void Scroll(double offset)
        {
            // This does nothing until the template has supplied PART_Scroller.
            _scroller?.ScrollToHorizontalOffset(offset);
        }

        public TimeSpan StartingValue { get; set; }

        public TimeSpan CoordinateToValue(double coordinate, TimeSpan span)
        {
            // A near-zero screen length would make the ratio below divide by zero, so the starting
            // value is returned instead.
            if (Math.Abs(VisibleCoordinateLength) < 0.0001)
            {
                return StartingValue;
            }

            double visible_coordinate_length = VisibleCoordinateLength;
            TimeSpan starting_value = StartingValue;
            // The screen position is turned into a fraction of the visible length and then into a
            // fraction of the span. For example, a length of 600, a coordinate of 150 and a span
            // of 60 s give a ratio of 0.25, which is 15 s after StartingValue.
            double ratio = coordinate / visible_coordinate_length;

            double span_multiple = span.TotalSeconds * ratio;

            TimeSpan visible_value_length = TimeSpan.FromSeconds(span_multiple);

            return starting_value.Add(visible_value_length);
        }
        
        public double ValueToCoordinate(TimeSpan value, TimeSpan visibleSpan)
        {
            double visibleCoordinateLength = VisibleCoordinateLength;
            // This is the inverse of CoordinateToValue: the offset from StartingValue as a
            // fraction of visibleSpan, times the screen length. For example, StartingValue + 15 s
            // over 60 s, times 600, gives 150.
            return ((value - StartingValue).Divide(visibleSpan)) * visibleCoordinateLength;
        }

        public event VisibleSpanChangedHandler<TimeSpan, TimeSpan> VisibleSpanChanged;

        public Graph ParentGraph { get; private set; }

        public double VisibleCoordinateLength
        {
            get
            {
                // With no parent graph, or one not yet loaded, the length is 0, which makes
                // CoordinateToValue return StartingValue and ValueToCoordinate return 0.
                if (ParentGraph == null || !ParentGraph.IsLoaded)
                {
                    return 0;
                }
                return Type == AxisType.X ? ParentGraph.GetUsableWidth() : ParentGraph.GetUsableHeight();
            }
        }
    }


}
