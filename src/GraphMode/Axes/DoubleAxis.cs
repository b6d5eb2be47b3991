/*
 * A WPF axis control that maps values to positions along the usable width or height of a parent
 * Graph and draws numeric labels into a templated StackPanel. Values grow toward coordinate 0, so
 * the largest visible value sits at the top or start. The ImportantValues collection drives the
 * scale: on each change its maximum is rounded up to a stepped span, and setting VisibleSpan
 * redraws the labels and raises VisibleSpanChanged. SetParentGraph must be called before any
 * conversion or drawing, because those read the graph's sizes and gutters. Labels appear only once
 * the template is applied and NumRows is non-zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.GraphMode.Axes
{
    /// <summary>
    /// The template has to provide a StackPanel with this name; without it DrawYAxisLabels returns
    /// without drawing.
    /// </summary>
    [TemplatePart(Name = "PART_Labels", Type = typeof(StackPanel))]
    public class DoubleAxis : Control, IAxis<double, double>, ISetParentGraph
    {
        #region Fields
        private Graph _parentGraph;
        private StackPanel _labelRoot;
        #endregion

        #region Static dependency properties
        public static readonly DependencyProperty ImportantValuesProperty
            = DependencyProperty.Register("ImportantValues", typeof(ObservableCollection<double>), typeof(DoubleAxis),
                new PropertyMetadata(null, ImportantValuesProperty_Changed));

        public static readonly DependencyProperty ShowLabelProperty
            = DependencyProperty.Register("ShowLabel", typeof(bool), typeof(DoubleAxis),
                new PropertyMetadata(false));

        public static readonly DependencyProperty LabelProperty
            = DependencyProperty.Register("Label", typeof(string), typeof(DoubleAxis),
                new PropertyMetadata(null));

        public static readonly DependencyProperty VisibleSpanProperty
            = DependencyProperty.Register("VisibleSpan", typeof(double), typeof(DoubleAxis),
                new PropertyMetadata(0.0, VisibleSpanProperty_Changed));

        public static readonly DependencyProperty NumRowsProperty
            = DependencyProperty.Register("NumRows", typeof(int), typeof(DoubleAxis),
                new PropertyMetadata(0, NumRowsProperty_Changed));
        #endregion
        #region Static property changed callbacks
        /// <summary>
        /// Moves the change subscription from the old collection to the new one. If the new
        /// collection already has items, the span is computed at once; null arguments are passed
        /// because the handler does not read them.
        /// </summary>
        private static void ImportantValuesProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleAxis axis = (DoubleAxis)d;
            if (e.OldValue != null)
            {
                ((ObservableCollection<double>)e.OldValue).CollectionChanged -= axis.HandleImportantValuesChanged;
            }

            if (e.NewValue != null)
            {
                ObservableCollection<double> newCollection = (ObservableCollection<double>)e.NewValue;
                newCollection.CollectionChanged += axis.HandleImportantValuesChanged;

                if (newCollection.Any())
                {
                    axis.HandleImportantValuesChanged(null, null);
                }
            }
        }
        #endregion

        public bool ShowLabel
        {
            get { return (bool) GetValue(ShowLabelProperty); }
            set { SetValue(ShowLabelProperty, value); }
        }

        public string Label
        {
            get { return (string) GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public ObservableCollection<double> ImportantValues
        {
            get { return (ObservableCollection<double>)GetValue(ImportantValuesProperty); }
            set { SetValue(ImportantValuesProperty, value); }
        }
        #region Static property callbacks
        /// <summary>
        /// Redraws the labels first, then tells subscribers the old and new spans.
        /// </summary>
        private static void VisibleSpanProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleAxis axis = (DoubleAxis)d;
            axis.DrawYAxisLabels();
            axis.VisibleSpanChanged?.Invoke(axis, (double)e.OldValue, (double)e.NewValue);
        }
        #endregion

        public double VisibleSpan
        {
            get { return (double)GetValue(VisibleSpanProperty); }
            set { SetValue(VisibleSpanProperty, value); }
        }

        #region Static property changed callbacks
        private static void NumRowsProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DoubleAxis)d).Refresh();
        }
        #endregion

        public int NumRows
        {
            get { return (int)GetValue(NumRowsProperty); }
            set { SetValue(NumRowsProperty, value); }
        }

        #region Constructors
        static DoubleAxis()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleAxis),
                new FrameworkPropertyMetadata(typeof(DoubleAxis)));
        }

        public DoubleAxis()
        {
            // Removing before adding keeps repeated Loaded events from subscribing the same
            // handler twice. Together with Unloaded, this reattaches the collection after the
            // control returns to the tree.
            Loaded += (s, e) =>
            {
                if (ImportantValues != null)
                {
                    ImportantValues.CollectionChanged -= HandleImportantValuesChanged;
                    ImportantValues.CollectionChanged += HandleImportantValuesChanged;
                }
            };

            Unloaded += (s, e) =>
            {
                if (ImportantValues != null)
                {
                    ImportantValues.CollectionChanged -= HandleImportantValuesChanged;
                }
            };
        }
        #endregion

        #region IAxis implementations
        public void SetParentGraph(Graph parentGraph)
        {
            _parentGraph = parentGraph;
        }

        /// <summary>
        /// This is the inverse of ValueToCoordinate: coordinate 0 maps to StartingValue + span and
        /// the full length maps to StartingValue. Example: length 200, span 100, start 0,
        /// coordinate 50 gives 100 - 25 = 75.
        /// </summary>
        public double CoordinateToValue(double coordinate, double span)
        {
            double visibleLength = VisibleCoordinateLength;

            double offsetFromStart = (coordinate / visibleLength) * span;

            return StartingValue + span - offsetFromStart;
        }

        /// <summary>
        /// StartingValue maps to the far end of the visible length, and StartingValue + visibleSpan
        /// maps to 0. Example: length 200, start 0, span 100, value 75 gives 200 - 0.75 * 200 = 50.
        /// </summary>
        public double ValueToCoordinate(double value, double visibleSpan)
        {
            double visibleLength = VisibleCoordinateLength;

            double offsetFromStart = (value - StartingValue) / visibleSpan;

            return visibleLength - (offsetFromStart * visibleLength); ;
        }
        #endregion

        #region IAxis<double, double> implementations
        public double StartingValue { get; set; }

        public AxisType Type { private get; set; }

        /// <summary>
        /// Reads the parent graph's usable width for an X axis and its usable height otherwise, so
        /// _parentGraph has to be set first.
        /// </summary>
        public double VisibleCoordinateLength
        {
            get
            {
                return Type == AxisType.X ? _parentGraph.GetUsableWidth() : _parentGraph.GetUsableHeight();
            }
        }

        public event VisibleSpanChangedHandler<double, double> VisibleSpanChanged;
        #endregion

        #region Handlers
        /// <summary>
        /// An empty collection leaves VisibleSpan unchanged; otherwise only the maximum value
        /// matters.
        /// </summary>
        private void HandleImportantValuesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ImportantValues.Any())
            {
                double highestValue = ImportantValues.Max();
                VisibleSpan = CalculateVisibleSpan(highestValue);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Starts one increment above the highest value and keeps stepping up while that value
        /// would land less than 50 units from the top, which leaves headroom above it. The loop
        /// runs only for a positive highest value and a visible length over 50. Example: length
        /// 200, start 0, highest 95 gives span 100 (coordinate 10), then 120 (41.7), then 140
        /// (64.3), and 140 is returned.
        /// </summary>
        private double CalculateVisibleSpan(double highestValue)
        {
            double nextIncrement = NextIncrement(highestValue);
            double coordinate = ValueToCoordinate(highestValue, nextIncrement);

            while (coordinate < 50 && highestValue > 0 && VisibleCoordinateLength > 50)
            {
                nextIncrement = NextIncrement(nextIncrement);
                coordinate = ValueToCoordinate(highestValue, nextIncrement);
            }

            return nextIncrement;
        }

        /// <summary>
        /// Rounds down to a multiple of the step and adds one step, so the result is always
        /// strictly greater, even for exact multiples. The step is 10 below 100, 20 below 300, 50
        /// below 500 and 100 above that. Examples: 40 gives 50, 250 gives 260, 320 gives 350, 730
        /// gives 800.
        /// </summary>
        private static double NextIncrement(double highestValue)
        {
            if (highestValue < 100)
            {
                return highestValue - highestValue % 10 + 10;
            }

            if (highestValue < 300)
            {
                return highestValue - highestValue % 20 + 20;
            }

            if (highestValue < 500)
            {
                return highestValue - highestValue % 50 + 50;
            }

            return highestValue - highestValue % 100 + 100;
        }

        private void Refresh()
        {
            DrawYAxisLabels();
        }

        private void DrawYAxisLabels()
        {
            // Nothing can be drawn before OnApplyTemplate finds the panel; a NumRows of zero would
            // also make the cell height divide by zero.
            if (_labelRoot == null || NumRows == 0) { return; }

            _labelRoot.Children.Clear();

            double usableHeight = _parentGraph.GetUsableHeight();

            ComponentResourceKey textBlockKey = new ComponentResourceKey(typeof(Graph), "YAxisTextBlock");

            int numRows = NumRows;

            double cellHeight = usableHeight / numRows;

            double visibleSpan = VisibleSpan;

            // Each label is one row's share of the span below the one above it. Example: span 100
            // over 4 rows gives labels 100, 75, 50 and 25; zero is never labelled because the loop
            // needs a positive value.
            double numValueIncrements = visibleSpan / numRows;

            // Despite the name, this is false until the first label is placed. Only that first
            // border gets a top margin, moved up by half a cell so its text centres on the edge of
            // the top gutter.
            bool isFirst = false;

            // Showing the axis label takes 29 units of the left gutter instead of 4; if the gutter
            // is narrower than that, a fallback width of 10 is used.
            int labelExtraMargin = ShowLabel ? 29 : 4;

            double axisLabelWidth = _parentGraph.GetLeftGutterWidth() - labelExtraMargin;
            if (axisLabelWidth < 0)
            {
                axisLabelWidth = 10;
            }

            // Draw Labels
            double rowCounter = visibleSpan;
            while (rowCounter > 0)
            {
                Border border = new Border
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                };

                TextBlock textBlock = new TextBlock
                {
                    Style = FindResource(textBlockKey) as Style,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Text = rowCounter.ToString(CultureInfo.InvariantCulture)
                };

                border.Child = textBlock;

                border.Width = axisLabelWidth;

                border.Height = cellHeight;

                if (!isFirst)
                {
                    double topMargin = _parentGraph.GetTopGutterHeight() - (cellHeight / 2);
                    border.Margin = new Thickness(0, topMargin, 0, 0);
                    isFirst = true;
                }

                _labelRoot.Children.Add(border);

                rowCounter -= numValueIncrements;
            }
        }
        #endregion

        #region Method overrides
        /// <summary>
        /// Only captures the panel; labels appear on the next size, span or row-count change.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _labelRoot = GetTemplateChild("PART_Labels") as StackPanel;
        }

        /// <summary>
        /// Cell height depends on the graph's usable height, so labels are rebuilt on every resize.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            DrawYAxisLabels();
        }
        #endregion
    }
}
