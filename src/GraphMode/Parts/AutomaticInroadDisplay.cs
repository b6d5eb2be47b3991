/*
 * Marks one time/value point on the parent graph. It converts the point's time and value into
 * pixel coordinates through the parent graph and places three template elements (a line, a point
 * marker and a label) on a canvas. Redraw is the single layout routine: it runs on load, on each
 * render, when Point changes, and when the parent graph calls UpdateVertical or UpdateHorizontal.
 * Until the part is loaded, visible and not disposed, and the graph has an x axis and a usable
 * width, Redraw does nothing, so a later trigger does the layout. Width follows the parent graph's
 * width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galroza.Data.GraphTypes;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// The named parts are looked up in OnApplyTemplate, and Redraw skips any that the template
    /// lacks.
    /// </summary>
    [TemplatePart(Name = "PART_LineHolder", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_PointHolder", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_LabelHolder", Type = typeof(FrameworkElement))]
    public class AutomaticInroadDisplay : GraphPartBase, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Besides the render invalidation from AffectsRender, the callback redraws at once, so the
        /// line, marker and label move as soon as a new point is assigned.
        /// </summary>
        public static readonly DependencyProperty PointProperty =
            DependencyProperty.Register("Point",
            typeof(TimeSpanDataPoint),
            typeof(AutomaticInroadDisplay),
            new FrameworkPropertyMetadata(new TimeSpanDataPoint(),
                FrameworkPropertyMetadataOptions.AffectsRender,
                (o, args) =>
                {
                    AutomaticInroadDisplay holder = (AutomaticInroadDisplay)o;
                    holder.Redraw();
                }));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label",
                typeof(string),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The callback turns each new Color into a fresh SolidColorBrush stored in ActualBrush for
        /// the template to use. WPF does not call it for the default value, so ActualBrush stays
        /// null until Color is first set to a different color.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color",
                typeof(Color),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(new Color(),
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    (o, args) =>
                    {
                        var holder = (AutomaticInroadDisplay)o;
                        holder.ActualBrush = new SolidColorBrush((Color)args.NewValue);
                    }));

        public static readonly DependencyProperty ActualBrushProperty =
            DependencyProperty.Register("ActualBrush",
                typeof(Brush),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ActualPointXProperty =
            DependencyProperty.Register("ActualPointX",
                typeof(double),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(0.0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ActualPointYProperty =
            DependencyProperty.Register("ActualPointY",
                typeof(double),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(0.0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ActualLabelYProperty =
            DependencyProperty.Register("ActualLabelY",
                typeof(double),
                typeof(AutomaticInroadDisplay),
                new FrameworkPropertyMetadata(0.0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Set last in Dispose; Redraw checks it so that a disposed part stops moving its children.
        /// </summary>
        private bool _disposed;

        private FrameworkElement _lineHolder;
        private FrameworkElement _labelHolder;
        private FrameworkElement _pointHolder;

        static AutomaticInroadDisplay()
        {
            // Makes WPF look up this type's own default style, which is where the template with
            // the PART_ elements comes from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AutomaticInroadDisplay), new FrameworkPropertyMetadata(typeof(AutomaticInroadDisplay)));
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);

            // Removed again in Dispose.
            this.IsVisibleChanged += OnIsVisibleChanged;
            
            // Layout waits until load because Redraw rejects any call made while IsLoaded is
            // false.
            Redraw();
        }

        public TimeSpanDataPoint Point
        {
            get { return (TimeSpanDataPoint)GetValue(PointProperty); }
            set { SetValue(PointProperty, value); }
        }
        
        public Brush ActualBrush
        {
            get { return (Brush)GetValue(ActualBrushProperty); }
            set { SetValue(ActualBrushProperty, value); }
        }

        public double ActualPointX
        {
            get { return (double)GetValue(ActualPointXProperty); }
            set { SetValue(ActualPointXProperty, value); }
        }

        public double ActualPointY
        {
            get { return (double)GetValue(ActualPointYProperty); }
            set { SetValue(ActualPointYProperty, value); }
        }

        public double ActualLabelY
        {
            get { return (double)GetValue(ActualLabelYProperty); }
            set { SetValue(ActualLabelYProperty, value); }
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Only the change to hidden is handled here; on becoming visible again, positions are
            // refreshed by the next render or update that calls Redraw.
            if (!IsVisible)
            {
                ClearHighlightGrid();
            }
        }

        /// <summary>
        /// Falls back to 500 when there is no parent graph.
        /// </summary>
        private double GraphWidth => ParentGraph?.GraphWidth ?? 500;
        protected override void GraphWidthChanged()
        {
            // Tells PropertyChanged listeners first, then sizes the part to the graph.
            NotifyPropertyChanged("GraphWidth");
            Width = GraphWidth;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        
        private void Redraw()
        {
            // With no parent graph, w is 0, and the check below rejects it.
            double w = ParentGraph?.GetUsableWidth() ?? 0;
            // A VisibleSpan of TimeSpan.MinValue counts as no axis range yet, and a width that is
            // NaN or within 0.0001 of zero counts as an unmeasured graph.
            if (ParentGraph?.XAxis == null || ParentGraph.XAxis.VisibleSpan == TimeSpan.MinValue || !IsVisible || !IsLoaded || Math.Abs(w) < 0.0001 || double.IsNaN(w) || _disposed)
                return;

            // The height is taken from the graph on every pass, so it follows resizes.
            Height = ParentGraph.GetUsableHeight();

            var x = ParentGraph.ValueToX(Point.Time);
            var y = ParentGraph.ValueToY(Point.Value);

            // The label sits 50 units above the point, so y = 200 gives a label top of 150.
            var labely = y - 50;

            if (_lineHolder != null)
            {
                // The line is anchored at the left edge at the point's height, so its vertical
                // position depends only on the value, not on the time.
                Canvas.SetLeft(_lineHolder, 0);
                Canvas.SetTop(_lineHolder, y);
            }

            if (_pointHolder != null)
            {
                Canvas.SetLeft(_pointHolder, x);
                Canvas.SetTop(_pointHolder, y);
            }
            
            if (_labelHolder != null)
            {
                // Centres the label over the point: with x = 300 and a label 40 wide, the left
                // edge is 280. Before the label is measured its ActualWidth is 0, so the left edge
                // then falls at x.
                Canvas.SetLeft(_labelHolder, x - _labelHolder.ActualWidth / 2);
                Canvas.SetTop(_labelHolder, labely);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Repositions the children on every render, which also covers changes to the
            // AffectsRender properties.
            Redraw();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The as cast gives null for a part that is missing or not a FrameworkElement.
            _lineHolder = GetTemplateChild("PART_LineHolder") as FrameworkElement;
            _labelHolder = GetTemplateChild("PART_LabelHolder") as FrameworkElement;
            _pointHolder = GetTemplateChild("PART_PointHolder") as FrameworkElement;
        }

        public override void Dispose()
        {
            base.Dispose();

            this.IsVisibleChanged -= OnIsVisibleChanged;
            
            ClearHighlightGrid();

            _disposed = true;
        }

        private void ClearHighlightGrid()
        {
        }

        /// <summary>
        /// Both axis updates lead to a full Redraw because the position of each element depends on
        /// both scales.
        /// </summary>
        public override void UpdateVertical()
        {
            Redraw();
        }

        public override void UpdateHorizontal()
        {
            Redraw();
        }
    }
}
