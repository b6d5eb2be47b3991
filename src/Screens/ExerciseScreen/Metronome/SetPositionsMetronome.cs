/*
 * Draws a WPF control that places a current position, a start/end pair and an optional earlier
 * start/end pair along one horizontal or vertical line scaled from zero to MachineMaxPosition.
 * CalculateLayoutRelatedThings derives the layout geometry from the rendered size and a style
 * resource: the center, the marker size and the pixel coordinates of zero and of the maximum.
 * CalculateCoordinate then maps each position value into that span, and the results go to
 * coordinate properties that the template binds to. Named template parts found in OnApplyTemplate
 * are placed directly on a Canvas through AlignItem and SetupEndPositionRectangle. Changes to
 * size, orientation or ReverseNumbers trigger RedrawAll, while changes to position values trigger
 * only RecalculateCurrentPosition. Neither touches the template parts until OnApplyTemplate has
 * set _initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Metronome
{
    /// <summary>
    /// A lookless control: its visuals come from the default style keyed by this type (see the
    /// static constructor), and this class only computes values and positions named parts of that
    /// template.
    /// </summary>
    public class SetPositionsMetronome : Control
    {
        /// <summary>
        /// Thickness in pixels of the inner range bar across the line's axis. SetupInnerRangeBar
        /// applies it as Height when horizontal or as Width when vertical.
        /// </summary>
        private const int InnerLineThickness = 2;
        /// <summary>
        /// Thickness of the outer line across its axis. CalculateLayoutRelatedThings also adds it
        /// to the style's offset to form the end padding, and adds it into MarkerSize.
        /// </summary>
        private const int LineThickness = 5;

        /// <summary>
        /// Set once OnApplyTemplate has looked up the template parts. RecalculateCurrentPosition
        /// and RebindAllTheThings return early while it is false, so property callbacks that fire
        /// before the template exists change nothing.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Output visibility for the earlier start marker, written by ArrangePreviousPositions. It
        /// starts collapsed, so nothing shows until both earlier values are set.
        /// </summary>
        public static readonly DependencyProperty PreviousStartPositionVisibilityProperty = DependencyProperty.Register(nameof(PreviousStartPositionVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Collapsed));
        public Visibility PreviousStartPositionVisibility
        {
            get => (Visibility)GetValue(PreviousStartPositionVisibilityProperty);
            set => SetValue(PreviousStartPositionVisibilityProperty, value);
        }

        public static readonly DependencyProperty PreviousEndPositionVisibilityProperty = DependencyProperty.Register(nameof(PreviousEndPositionVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Collapsed));
        public Visibility PreviousEndPositionVisibility
        {
            get => (Visibility)GetValue(PreviousEndPositionVisibilityProperty);
            set => SetValue(PreviousEndPositionVisibilityProperty, value);
        }


        /// <summary>
        /// Both earlier values must be non-null for the earlier pair to be drawn. Changing either
        /// one reruns the whole recalculation, not just the earlier markers.
        /// </summary>
        public static readonly DependencyProperty PreviousStartPositionProperty = DependencyProperty.Register(nameof(PreviousStartPosition), typeof(decimal?), typeof(SetPositionsMetronome), new PropertyMetadata(null, (o, args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public decimal? PreviousStartPosition
        {
            get => (decimal?)GetValue(PreviousStartPositionProperty);
            set => SetValue(PreviousStartPositionProperty, value);
        }

        public static readonly DependencyProperty PreviousEndPositionProperty = DependencyProperty.Register(nameof(PreviousEndPosition), typeof(decimal?), typeof(SetPositionsMetronome), new PropertyMetadata(null, (o, args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public decimal? PreviousEndPosition
        {
            get => (decimal?)GetValue(PreviousEndPositionProperty);
            set => SetValue(PreviousEndPositionProperty, value);
        }


        public static readonly DependencyProperty EndpointSizeProperty = DependencyProperty.Register(nameof(EndpointSize), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0d));
        public double EndpointSize
        {
            get { return (double)GetValue(EndpointSizeProperty); }
            set { SetValue(EndpointSizeProperty, value); }
        }

        /// <summary>
        /// Current position, in the same units as MachineMaxPosition. It is held as double, unlike
        /// the decimal start and end values, and is passed straight into CalculateCoordinate
        /// without conversion.
        /// </summary>
        public static readonly DependencyProperty CurrentPositionProperty = DependencyProperty.Register(nameof(CurrentPosition), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0, (DependencyObject o, DependencyPropertyChangedEventArgs args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public double CurrentPosition
        {
            get { return (double)GetValue(CurrentPositionProperty); }
            set { SetValue(CurrentPositionProperty, value); }
        }

        /// <summary>
        /// Upper end of the scale; every CalculateCoordinate call fixes the lower end at zero. At
        /// zero (the default) the range has no length, so position zero maps to the start of the
        /// span and every other position maps to the far end.
        /// </summary>
        public static readonly DependencyProperty MachineMaxPositionProperty = DependencyProperty.Register(nameof(MachineMaxPosition), typeof(decimal), typeof(SetPositionsMetronome), new PropertyMetadata(decimal.Zero, (DependencyObject o, DependencyPropertyChangedEventArgs args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public decimal MachineMaxPosition
        {
            get { return (decimal)GetValue(MachineMaxPositionProperty); }
            set { SetValue(MachineMaxPositionProperty, value); }
        }

        /// <summary>
        /// Pixel coordinate along the line for CurrentPosition, computed in
        /// RecalculateCurrentPosition for the template to bind to.
        /// </summary>
        public static readonly DependencyProperty CurrentPositionCoordinateProperty = DependencyProperty.Register(nameof(CurrentPositionCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double CurrentPositionCoordinate
        {
            get => (double)GetValue(CurrentPositionCoordinateProperty);
            set => SetValue(CurrentPositionCoordinateProperty, value);
        }

        /// <summary>
        /// Pixel coordinates of the earlier pair. These are plain properties rather than dependency
        /// properties, so only code inside this class reads them back.
        /// </summary>
        private double PreviousStartPositionCoordinate { get; set; }
        private double PreviousEndPositionCoordinate { get; set; }

        /// <summary>
        /// Null hides the start marker and its label. A value shows them and, together with
        /// EndPosition, turns on the inner range bar.
        /// </summary>
        public static readonly DependencyProperty StartPositionProperty = DependencyProperty.Register(nameof(StartPosition), typeof(decimal?), typeof(SetPositionsMetronome), new PropertyMetadata(null, (DependencyObject o, DependencyPropertyChangedEventArgs args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public decimal? StartPosition
        {
            get { return (decimal?)GetValue(StartPositionProperty); }
            set { SetValue(StartPositionProperty, value); }
        }

        /// <summary>
        /// Orientation sets IsHorizontal, which every layout method branches on, and then forces a
        /// full redraw. Marker size, padding and the choice of Canvas edges all depend on the axis.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(SetPositionsMetronome), new PropertyMetadata(Orientation.Horizontal, (o, args) =>
        {
            var c = (SetPositionsMetronome)o;
            c.IsHorizontal = (Orientation)args.NewValue == Orientation.Horizontal;
            c.RedrawAll();
        }));

        /// <summary>
        /// The default of true matches the Horizontal default of Orientation, and the Orientation
        /// callback keeps the two in step. Setting IsHorizontal directly triggers no redraw.
        /// </summary>
        public static readonly DependencyProperty IsHorizontalProperty = DependencyProperty.Register(nameof(IsHorizontal), typeof(bool), typeof(SetPositionsMetronome), new PropertyMetadata(true));
        public bool IsHorizontal
        {
            get { return (bool)GetValue(IsHorizontalProperty); }
            set { SetValue(IsHorizontalProperty, value); }
        }

        /// <summary>
        /// When true, the current position gets its own tick and a centered label above the line,
        /// and start/end texts use one-letter prefixes on a single line. It has no change callback,
        /// so a new value shows at the next recalculation.
        /// </summary>
        public static readonly DependencyProperty CurrentPositionSeparateLineProperty = DependencyProperty.Register(nameof(CurrentPositionSeparateLine), typeof(bool), typeof(SetPositionsMetronome), new PropertyMetadata(default(bool)));
        public bool CurrentPositionSeparateLine
        {
            get { return (bool)GetValue(CurrentPositionSeparateLineProperty); }
            set { SetValue(CurrentPositionSeparateLineProperty, value); }
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Swaps which end of the line holds zero and which holds the maximum.
        /// CalculateLayoutRelatedThings reads it, so a change redraws everything.
        /// </summary>
        public static readonly DependencyProperty ReverseNumbersProperty = DependencyProperty.Register(nameof(ReverseNumbers), typeof(bool), typeof(SetPositionsMetronome), new PropertyMetadata(false, (o, args) => ((SetPositionsMetronome) o).RedrawAll()));
        public bool ReverseNumbers
        {
            get => (bool)GetValue(ReverseNumbersProperty);
            set => SetValue(ReverseNumbersProperty, value);
        }

        /// <summary>
        /// Assigned by ArrangeCurrentPositions: FullRangeBrush when both start and end are set,
        /// otherwise InnerRangeBrush. Any value set from outside is replaced at the next
        /// recalculation with start and end of differing state.
        /// </summary>
        public static readonly DependencyProperty OuterRangeBrushProperty = DependencyProperty.Register(nameof(OuterRangeBrush), typeof(Brush), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public Brush OuterRangeBrush
        {
            get { return (Brush)GetValue(OuterRangeBrushProperty); }
            set { SetValue(OuterRangeBrushProperty, value); }
        }

        /// <summary>
        /// Used for the inner bar and, when start or end is missing, also for the whole outer line
        /// through OuterRangeBrush.
        /// </summary>
        public static readonly DependencyProperty InnerRangeBrushProperty = DependencyProperty.Register(nameof(InnerRangeBrush), typeof(Brush), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public Brush InnerRangeBrush
        {
            get { return (Brush)GetValue(InnerRangeBrushProperty); }
            set { SetValue(InnerRangeBrushProperty, value); }
        }

        /// <summary>
        /// Written by ArrangeCurrentPositions on every recalculation, and also by
        /// ArrangePreviousPositions when the earlier pair is equal.
        /// </summary>
        public static readonly DependencyProperty InnerRangeVisibilityProperty = DependencyProperty.Register(nameof(InnerRangeVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Visible));
        public Visibility InnerRangeVisibility
        {
            get { return (Visibility)GetValue(InnerRangeVisibilityProperty); }
            set { SetValue(InnerRangeVisibilityProperty, value); }
        }

        public static readonly DependencyProperty OuterRangeVisibilityProperty = DependencyProperty.Register(nameof(OuterRangeVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Visible));
        public Visibility OuterRangeVisibility
        {
            get { return (Visibility)GetValue(OuterRangeVisibilityProperty); }
            set { SetValue(OuterRangeVisibilityProperty, value); }
        }

        public static readonly DependencyProperty StartPositionVisibilityProperty = DependencyProperty.Register(nameof(StartPositionVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Visible));
        public Visibility StartPositionVisibility
        {
            get { return (Visibility)GetValue(StartPositionVisibilityProperty); }
            set { SetValue(StartPositionVisibilityProperty, value); }
        }

        public static readonly DependencyProperty StartPositionBrushProperty = DependencyProperty.Register(nameof(StartPositionBrush), typeof(Brush), typeof(SetPositionsMetronome), new PropertyMetadata(new SolidColorBrush(Colors.Green)));
        public Brush StartPositionBrush
        {
            get => (Brush)GetValue(StartPositionBrushProperty);
            set => SetValue(StartPositionBrushProperty, value);
        }

        public static readonly DependencyProperty EndPositionBrushProperty = DependencyProperty.Register(nameof(EndPositionBrush), typeof(Brush), typeof(SetPositionsMetronome), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        public Brush EndPositionBrush
        {
            get => (Brush)GetValue(EndPositionBrushProperty);
            set => SetValue(EndPositionBrushProperty, value);
        }

        public static readonly DependencyProperty EndPositionVisibilityProperty = DependencyProperty.Register(nameof(EndPositionVisibility), typeof(Visibility), typeof(SetPositionsMetronome), new PropertyMetadata(Visibility.Visible));
        public Visibility EndPositionVisibility
        {
            get { return (Visibility)GetValue(EndPositionVisibilityProperty); }
            set { SetValue(EndPositionVisibilityProperty, value); }
        }

        /// <summary>
        /// Pixel position of the maximum along the axis, set by CalculateLayoutRelatedThings.
        /// Whether it is smaller or larger than ZeroPositionCoordinate depends on ReverseNumbers.
        /// </summary>
        public static readonly DependencyProperty MachineMaxCoordinateProperty = DependencyProperty.Register(nameof(MachineMaxCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double MachineMaxCoordinate
        {
            get { return (double)GetValue(MachineMaxCoordinateProperty); }
            set { SetValue(MachineMaxCoordinateProperty, value); }
        }

        public static readonly DependencyProperty ZeroPositionCoordinateProperty = DependencyProperty.Register(nameof(ZeroPositionCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double ZeroPositionCoordinate
        {
            get { return (double)GetValue(ZeroPositionCoordinateProperty); }
            set { SetValue(ZeroPositionCoordinateProperty, value); }
        }

        public static readonly DependencyProperty StartPositionCoordinateProperty = DependencyProperty.Register(nameof(StartPositionCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double StartPositionCoordinate
        {
            get { return (double)GetValue(StartPositionCoordinateProperty); }
            set { SetValue(StartPositionCoordinateProperty, value); }
        }

        public static readonly DependencyProperty EndPositionCoordinateProperty = DependencyProperty.Register(nameof(EndPositionCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double EndPositionCoordinate
        {
            get { return (double)GetValue(EndPositionCoordinateProperty); }
            set { SetValue(EndPositionCoordinateProperty, value); }
        }

        public static readonly DependencyProperty EndPositionProperty = DependencyProperty.Register(nameof(EndPosition), typeof(decimal?), typeof(SetPositionsMetronome), new PropertyMetadata(null, (DependencyObject o, DependencyPropertyChangedEventArgs args) => ((SetPositionsMetronome)o).RecalculateCurrentPosition()));
        public decimal? EndPosition
        {
            get { return (decimal?)GetValue(EndPositionProperty); }
            set { SetValue(EndPositionProperty, value); }
        }


        /// <summary>
        /// Length of the inner bar between start and end. It is always measured from the lower
        /// coordinate, so it is never negative.
        /// </summary>
        public static readonly DependencyProperty InnerRangeSizeProperty = DependencyProperty.Register(nameof(InnerRangeSize), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double InnerRangeSize
        {
            get { return (double)GetValue(InnerRangeSizeProperty); }
            set { SetValue(InnerRangeSizeProperty, value); }
        }

        /// <summary>
        /// Start of the inner bar, always the smaller of the start and end coordinates.
        /// </summary>
        public static readonly DependencyProperty InnerRangeCoordinateProperty = DependencyProperty.Register(nameof(InnerRangeCoordinate), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double InnerRangeCoordinate
        {
            get { return (double)GetValue(InnerRangeCoordinateProperty); }
            set { SetValue(InnerRangeCoordinateProperty, value); }
        }

        /// <summary>
        /// Cross-axis extent of the markers, derived from the control size. It sets the tick length
        /// and also how far labels are pushed away from the line.
        /// </summary>
        public static readonly DependencyProperty MarkerSizeProperty = DependencyProperty.Register(nameof(MarkerSize), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double MarkerSize
        {
            get { return (double)GetValue(MarkerSizeProperty); }
            set { SetValue(MarkerSizeProperty, value); }
        }

        /// <summary>
        /// Pixel center of the control on each axis, which gives the line's position across its
        /// axis. The inner bar binds to these values.
        /// </summary>
        public static readonly DependencyProperty CenterXProperty = DependencyProperty.Register(nameof(CenterX), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double CenterX
        {
            get { return (double)GetValue(CenterXProperty); }
            set { SetValue(CenterXProperty, value); }
        }

        public static readonly DependencyProperty CenterYProperty = DependencyProperty.Register(nameof(CenterY), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double CenterY
        {
            get { return (double)GetValue(CenterYProperty); }
            set { SetValue(CenterYProperty, value); }
        }

        /// <summary>
        /// Display texts built in ArrangeCurrentPositions and ArrangePreviousPositions: the value
        /// with two decimals followed by an inch sign.
        /// </summary>
        public static readonly DependencyProperty StartPositionTextProperty = DependencyProperty.Register(nameof(StartPositionText), typeof(string), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public string StartPositionText
        {
            get { return (string)GetValue(StartPositionTextProperty); }
            set { SetValue(StartPositionTextProperty, value); }
        }

        public static readonly DependencyProperty EndPositionTextProperty = DependencyProperty.Register(nameof(EndPositionText), typeof(string), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public string EndPositionText
        {
            get { return (string)GetValue(EndPositionTextProperty); }
            set { SetValue(EndPositionTextProperty, value); }
        }

        public static readonly DependencyProperty PreviousStartPositionTextProperty = DependencyProperty.Register(nameof(PreviousStartPositionText), typeof(string), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public string PreviousStartPositionText
        {
            get => (string)GetValue(PreviousStartPositionTextProperty);
            set => SetValue(PreviousStartPositionTextProperty, value);
        }

        public static readonly DependencyProperty PreviousEndPositionTextProperty = DependencyProperty.Register(nameof(PreviousEndPositionText), typeof(string), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public string PreviousEndPositionText
        {
            get => (string)GetValue(PreviousEndPositionTextProperty);
            set => SetValue(PreviousEndPositionTextProperty, value);
        }

        /// <summary>
        /// Length of the outer line: the control's size along the axis minus the padding at both
        /// ends.
        /// </summary>
        public static readonly DependencyProperty MainLineSizeProperty = DependencyProperty.Register(nameof(MainLineSize), typeof(double), typeof(SetPositionsMetronome), new PropertyMetadata(0.0));
        public double MainLineSize
        {
            get { return (double)GetValue(MainLineSizeProperty); }
            set { SetValue(MainLineSizeProperty, value); }
        }

        /// <summary>
        /// Handed to OuterRangeBrush only while both start and end are set.
        /// </summary>
        public static readonly DependencyProperty FullRangeBrushProperty = DependencyProperty.Register(nameof(FullRangeBrush), typeof(Brush), typeof(SetPositionsMetronome), new PropertyMetadata(null));
        public Brush FullRangeBrush
        {
            get { return (Brush)GetValue(FullRangeBrushProperty); }
            set { SetValue(FullRangeBrushProperty, value); }
        }

        /// <summary>
        /// Points DefaultStyleKey at this type, so WPF looks up the theme style (and its template)
        /// keyed by SetPositionsMetronome.
        /// </summary>
        static SetPositionsMetronome()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SetPositionsMetronome),
                new FrameworkPropertyMetadata(typeof(SetPositionsMetronome)));
        }
        /// <summary>
        /// Maps each position value to a pixel coordinate and places the matching marker and label.
        /// Order matters here. Start and end coordinates must be stored before
        /// ArrangeCurrentPositions reads them. ArrangePreviousPositions runs first, so any
        /// InnerRangeVisibility it sets is replaced by ArrangeCurrentPositions, which sets it in
        /// every branch.
        /// </summary>
        private void RecalculateCurrentPosition()
        {
            if (!_initialized)
            {
                return;
            }

            // Zero is always the left-most value of the scale, so a position is placed by its
            // distance from zero.
            CurrentPositionCoordinate = CalculateCoordinate(decimal.Zero, MachineMaxPosition, CurrentPosition);
            // With a separate line, the current label is centered over its coordinate above the
            // line and gets its own tick. Otherwise the label sits on the line and slides along it
            // using the Stretch rule in HorizontallyAlignItem.
            if (CurrentPositionSeparateLine)
            {
                AlignItem(this.CurrentPositionLabel, CurrentPositionCoordinate, HorizontalAlignment.Center, VerticalAlignment.Top);
                SetupEndPositionRectangle(CurrentPositionEndRectangle, CurrentPositionCoordinate, MarkerSize, VerticalAlignment.Top);
            }
            else
            {
                AlignItem(this.CurrentPositionLabel, CurrentPositionCoordinate, HorizontalAlignment.Stretch, VerticalAlignment.Center);
            }

            // A null start only collapses the marker; StartPositionCoordinate keeps its last
            // value.
            if (StartPosition.HasValue)
            {
                StartPositionVisibility = Visibility.Visible;
                StartPositionCoordinate = CalculateCoordinate(decimal.Zero, MachineMaxPosition, (double)StartPosition.Value);
                // Start and end ticks use Bottom, which puts them on the far side of the center
                // line. SetupEndPositionRectangle gives the offsets.
                SetupEndPositionRectangle(StartPositionEndRectangle, StartPositionCoordinate, MarkerSize, VerticalAlignment.Bottom);
            }
            else
            {
                StartPositionVisibility = Visibility.Collapsed;
            }

            if (EndPosition.HasValue)
            {
                EndPositionVisibility = Visibility.Visible;
                EndPositionCoordinate = CalculateCoordinate(decimal.Zero, MachineMaxPosition, (double)EndPosition.Value);
                SetupEndPositionRectangle(EndPositionEndRectangle, EndPositionCoordinate, MarkerSize, VerticalAlignment.Bottom);
            }
            else
            {
                EndPositionVisibility = Visibility.Collapsed;
            }

            // ArrangePreviousPositions computes its own coordinates, so it depends only on
            // MachineMaxPosition and the layout values, not on the coordinates set above.
            ArrangePreviousPositions();

            ArrangeCurrentPositions();
        }

        /// <summary>
        /// Lays out the start/end labels and the inner bar, in three cases. Both set and equal
        /// shows one "Static" label. Both set and different draws a bar between them with the
        /// labels pushed outward. At most one set hides the bar.
        /// </summary>
        private void ArrangeCurrentPositions()
        {
            if (StartPosition.HasValue && EndPosition.HasValue)
            {
                InnerRangeVisibility = Visibility.Visible;
                // if start and end are the same
                if (StartPosition.Value == EndPosition.Value)
                {
                    // Equal values collapse to one centered label. The end marker that
                    // RecalculateCurrentPosition just made visible is hidden again here. The
                    // return skips the bar and brush setup, so OuterRangeBrush keeps its earlier
                    // value.
                    AlignItem(StartPositionTextLabel, StartPositionCoordinate, HorizontalAlignment.Center, VerticalAlignment.Bottom);
                    EndPositionVisibility = Visibility.Collapsed;
                    StartPositionText = CreateEndPositionText("Static", StartPosition.Value);
                    InnerRangeVisibility = Visibility.Collapsed;
                    return;
                }

                // Taking min and max lets the bar work whether start lies before or after end on
                // screen, for example with ReverseNumbers or with an end value below the start
                // value.
                var maxCoord = Math.Max(StartPositionCoordinate, EndPositionCoordinate);
                var minCoord = Math.Min(StartPositionCoordinate, EndPositionCoordinate);
                // Example: start at 34 and end at 157.5 give a bar 123.5 long that begins at 34.
                InnerRangeSize = maxCoord - minCoord;
                InnerRangeCoordinate = minCoord;
                SetupInnerRangeBar();

                OuterRangeBrush = FullRangeBrush;

                StartPositionText = CreateEndPositionText("Start", StartPosition.Value);
                EndPositionText = CreateEndPositionText("End", EndPosition.Value);

                // if Start == most left position
                if (Math.Abs(StartPositionCoordinate - minCoord) < 0.001)
                {
                    // Labels are pushed outward from the bar. The marker with the lower coordinate
                    // is aligned Right, so its label ends at the marker; the other is aligned
                    // Left, so its label starts at it. The comparison allows a 0.001 difference
                    // between doubles. Example: start 2 at 34 and end 15 at 157.5 put the Start
                    // text left of 34 and the End text right of 157.5.
                    AlignItem(StartPositionTextLabel, StartPositionCoordinate, HorizontalAlignment.Right, VerticalAlignment.Bottom);
                    AlignItem(EndPositionTextLabel, EndPositionCoordinate, HorizontalAlignment.Left, VerticalAlignment.Bottom);
                }
                else
                {
                    AlignItem(StartPositionTextLabel, StartPositionCoordinate, HorizontalAlignment.Left, VerticalAlignment.Bottom);
                    AlignItem(EndPositionTextLabel, EndPositionCoordinate, HorizontalAlignment.Right, VerticalAlignment.Bottom);
                }
            }
            else
            {
                // With at most one value set, the whole line takes InnerRangeBrush. When only
                // EndPosition is set, EndPositionText and its label keep whatever they held
                // before.
                InnerRangeVisibility = Visibility.Collapsed;
                OuterRangeBrush = InnerRangeBrush;
                if (StartPosition.HasValue)
                {
                    StartPositionText = CreateEndPositionText("Start", StartPosition.Value);
                    AlignItem(StartPositionTextLabel, StartPositionCoordinate, HorizontalAlignment.Center, VerticalAlignment.Bottom);
                }
            }
        }

        /// <summary>
        /// Builds a marker label. With CurrentPositionSeparateLine, "Static" keeps its full word
        /// while other labels shrink to their first letter, all on one line; otherwise the label
        /// sits on its own line above the number. Example: ("Start", 12.5) gives S: 12.50" or
        /// Start, a newline, then 12.50". The F2 format follows the current culture's decimal
        /// separator.
        /// </summary>
        private string CreateEndPositionText(string label, decimal position)
        {
            var preText = CurrentPositionSeparateLine 
                ? label == "Static" ? label + ": " : $"{label[0]}: " 
                : label + "\n";
            return $"{preText}{position:F2}\"";
        }

        /// <summary>
        /// Places the earlier pair with Top alignment, on the side of the line opposite the current
        /// start/end labels. Its text uses a fixed two-line format and ignores
        /// CurrentPositionSeparateLine.
        /// </summary>
        private void ArrangePreviousPositions()
        {
            if (PreviousStartPosition.HasValue && PreviousEndPosition.HasValue)
            {
                PreviousStartPositionVisibility = Visibility.Visible;
                PreviousEndPositionVisibility = Visibility.Visible;
                PreviousStartPositionCoordinate = CalculateCoordinate(decimal.Zero, MachineMaxPosition, (double)PreviousStartPosition.Value);
                PreviousEndPositionCoordinate = CalculateCoordinate(decimal.Zero, MachineMaxPosition, (double)PreviousEndPosition.Value);
                SetupEndPositionRectangle(PreviousStartPositionEndRectangle, PreviousStartPositionCoordinate, MarkerSize, VerticalAlignment.Top);
                SetupEndPositionRectangle(PreviousEndPositionEndRectangle, PreviousEndPositionCoordinate, MarkerSize, VerticalAlignment.Top);
                // Equal earlier values show one "Static" label. The InnerRangeVisibility set here
                // is overwritten by ArrangeCurrentPositions, which runs next.
                if (PreviousStartPosition.Value == PreviousEndPosition.Value)
                {
                    AlignItem(PreviousStartPositionTextLabel, PreviousStartPositionCoordinate, HorizontalAlignment.Center, VerticalAlignment.Top);
                    PreviousEndPositionVisibility = Visibility.Collapsed;
                    PreviousStartPositionText = $"Static\n{PreviousStartPosition.Value:F2}\"";
                    InnerRangeVisibility = Visibility.Collapsed;
                    return;
                }

                // Only the lower coordinate is needed to decide which earlier label goes on which
                // side, because the earlier pair draws no bar.
                var minCoord = Math.Min(PreviousStartPositionCoordinate, PreviousEndPositionCoordinate);

                PreviousStartPositionText = $"Start\n{PreviousStartPosition.Value:F2}\"";
                PreviousEndPositionText = $"End\n{PreviousEndPosition.Value:F2}\"";

                // if Start == most left position
                if (Math.Abs(PreviousStartPositionCoordinate - minCoord) < 0.001)
                {
                    AlignItem(PreviousStartPositionTextLabel, PreviousStartPositionCoordinate, HorizontalAlignment.Right, VerticalAlignment.Top);
                    AlignItem(PreviousEndPositionTextLabel, PreviousEndPositionCoordinate, HorizontalAlignment.Left, VerticalAlignment.Top);
                }
                else
                {
                    AlignItem(PreviousStartPositionTextLabel, PreviousStartPositionCoordinate, HorizontalAlignment.Left, VerticalAlignment.Top);
                    AlignItem(PreviousEndPositionTextLabel, PreviousEndPositionCoordinate, HorizontalAlignment.Right, VerticalAlignment.Top);
                }
            }
            else
            {
                // If either value is missing, both earlier markers are hidden; the earlier
                // coordinates and texts keep their last values.
                PreviousStartPositionVisibility = Visibility.Collapsed;
                PreviousEndPositionVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Linearly maps a value in the leftMost to rightMost range onto the drawable span,
        /// clamping at both ends. The span runs between ZeroPositionCoordinate and
        /// MachineMaxCoordinate, shrunk by 5 px at each end. When the maximum's coordinate is the
        /// smaller one (ReverseNumbers), the shrink flips direction and coordinateDifference is
        /// negative, so values run backward across the screen.
        /// </summary>
        private double CalculateCoordinate(decimal leftMost, decimal rightMost, double currentPosition)
        {
            var isInverted = MachineMaxCoordinate < ZeroPositionCoordinate;
            // Example: zero at 35 and maximum at 365 give a span from 40 to 360; reversed, zero at
            // 365 and maximum at 35 give 360 down to 40.
            var minCoordinate = ZeroPositionCoordinate + (isInverted ? -5.0 : 5.0);
            var maxCoordinate = MachineMaxCoordinate + (isInverted ? 5.0 : -5.0);
            // The length uses the absolute difference, so swapping leftMost and rightMost does not
            // change it.
            var rangeSize = (double)(Math.Abs(rightMost - leftMost));
            var currentDifference = Math.Abs((double)leftMost - currentPosition);
            // A value exactly at leftMost returns the start of the span. This also handles a
            // zero-length range for value zero before the division below.
            if (currentDifference <= 0)
            {
                return minCoordinate;
            }
            // Values at or past the range length clamp to the far end, which also avoids dividing
            // by a zero-length range for any nonzero value.
            if (currentDifference >= rangeSize)
            {
                return maxCoordinate;
            }

            // Example with a 0 to 20 range and a span of 40 to 360: position 5 gives 5/20 = 0.25,
            // times 320 is 80, plus 40 is 120. Reversed (360 down to 40), the same position gives
            // 0.25 times -320 plus 360, which is 280.
            var relativeDifference = currentDifference / rangeSize;
            var coordinateDifference = maxCoordinate - minCoordinate;
            return relativeDifference * coordinateDifference + minCoordinate;
        }

        /// <summary>
        /// Clears every Canvas edge and both alignments, so the next placement starts from nothing.
        /// Canvas gives Left priority over Right and Top over Bottom, so a Canvas.Left left over
        /// from an earlier alignment would override a newly set Canvas.Right.
        /// </summary>
        private void UnsetAllCanvasProperties(FrameworkElement thingToClear)
        {
            thingToClear.SetValue(Canvas.LeftProperty, DependencyProperty.UnsetValue);
            thingToClear.SetValue(Canvas.RightProperty, DependencyProperty.UnsetValue);
            thingToClear.SetValue(Canvas.TopProperty, DependencyProperty.UnsetValue);
            thingToClear.SetValue(Canvas.BottomProperty, DependencyProperty.UnsetValue);
            thingToClear.SetValue(HorizontalAlignmentProperty, DependencyProperty.UnsetValue);
            thingToClear.SetValue(VerticalAlignmentProperty, DependencyProperty.UnsetValue);
        }

        /// <summary>
        /// Places a template part along the line using the coordinate (HorizontallyAlignItem) and
        /// across it (VerticallyAlignItem). The alignment names are relative to the line, not the
        /// screen: for a vertical line, Left and Right act on Canvas Top and Bottom, while Top and
        /// Bottom pick the left or right side of the line.
        /// </summary>
        private void AlignItem(FrameworkElement? thingToAlign, double coordinate, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
        {
            // Parts missing from the template arrive as null and are skipped.
            if (thingToAlign == null) return;

            UnsetAllCanvasProperties(thingToAlign);

            HorizontallyAlignItem(thingToAlign, horizontalAlignment, coordinate);

            VerticallyAlignItem(thingToAlign, verticalAlignment);
        }

        /// <summary>
        /// Offsets a part across the line by MarkerSize so that labels clear the ticks. Example,
        /// horizontal with CenterY 30 and MarkerSize 15: Top sets Canvas.Bottom to 44, Bottom sets
        /// Canvas.Top to 44, and Center sets Canvas.Top to 30 minus half the part's height.
        /// </summary>
        private void VerticallyAlignItem(FrameworkElement thingToAlign, VerticalAlignment verticalAlignment)
        {
            if (IsHorizontal)
            {
                switch (verticalAlignment)
                {
                    case VerticalAlignment.Top:
                        // This distance is measured from the canvas's bottom edge. If the canvas
                        // is as tall as the control (60 here), the part ends at 16, above the
                        // markers.
                        Canvas.SetBottom(thingToAlign, CenterY + MarkerSize - 1);
                        break;
                    case VerticalAlignment.Center:
                        // Uses the part's last rendered height.
                        Canvas.SetTop(thingToAlign, CenterY - (thingToAlign.ActualHeight / 2.0));
                        break;
                    default:
                        Canvas.SetTop(thingToAlign, CenterY + MarkerSize - 1);
                        break;
                }
            }
            else
            {
                switch (verticalAlignment)
                {
                    case VerticalAlignment.Top:
                        // Vertical line: Top puts the part to the left of the line, with its right
                        // edge at CenterX minus MarkerSize plus 1.
                        Canvas.SetLeft(thingToAlign, CenterX - (MarkerSize + thingToAlign.ActualWidth) + 1);
                        break;
                    case VerticalAlignment.Center:
                        // Canvas.Right is measured from the right edge of the canvas.
                        Canvas.SetRight(thingToAlign, CenterX - (thingToAlign.ActualWidth / 2.0));
                        break;
                    default:
                        // Bottom puts the part to the right of the line, starting at CenterX plus
                        // MarkerSize minus 1.
                        Canvas.SetLeft(thingToAlign, CenterX + MarkerSize - 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Positions a part along the line relative to the coordinate. Left starts the part just
        /// before the coordinate, Center centers it on the coordinate, Stretch slides it
        /// proportionally, and the default (Right) ends it just after the coordinate by measuring
        /// from the far edge.
        /// </summary>
        private void HorizontallyAlignItem(FrameworkElement thingToAlign, HorizontalAlignment horizontalAlignment, double coordinate)
        {
            if (IsHorizontal)
            {
                switch (horizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        // The left edge goes 1 px before the coordinate.
                        Canvas.SetLeft(thingToAlign, coordinate - 1);
                        break;
                    case HorizontalAlignment.Center:
                        Canvas.SetLeft(thingToAlign, coordinate - (thingToAlign.ActualWidth / 2.0));
                        break;
                    case HorizontalAlignment.Stretch:
                        // the only way to make something move a shape based on its own movement is rather than moving its whole body,
                        // is to move half of it in one direction, and half in another direction
                        // do do this, I need to know how much to extend to which direction
                        // in order to do this, I need to know the max and min coordinates, so I can calculate how much of the shape
                        // is outside of the limits, in each direction
                        // having this knowledge, I can set the left to be the coordination minus HALF of the outside area
                        // this results in a shape which is bigger on one side and smaller on the other,
                        // but gives the impression that it moves smoothly
                        var minCoord = ZeroPositionCoordinate;
                        var maxCoord = MachineMaxCoordinate;
                        // With ReverseNumbers the maximum's coordinate is the smaller one, so this
                        // swap keeps minCoord as the lower pixel coordinate.
                        if (ReverseNumbers)
                        {
                            minCoord = MachineMaxCoordinate;
                            maxCoord = ZeroPositionCoordinate;
                        }
                        var fullWidth = maxCoord - minCoord;
                        // A zero-width span leaves the part with no horizontal Canvas position
                        // instead of dividing by zero.
                        if (fullWidth == 0)
                            break;

                        // Example with zero at 35, maximum at 365 and a label 60 wide: at 200 the
                        // shift is 165/330*60 = 30, so Left is 170 and the label is centered. At
                        // 35 the shift is 0 and the label starts at the point; at 365 the shift is
                        // 60 and the label ends there.
                        var stretchSize = (coordinate - minCoord) / fullWidth * thingToAlign.ActualWidth;
                        Canvas.SetLeft(thingToAlign, coordinate - stretchSize);
                        break;
                    default:
                        // Canvas.Right is measured from the canvas's right edge. If the canvas is
                        // as wide as the control, the part's right edge lands at the coordinate
                        // plus 1.
                        Canvas.SetRight(thingToAlign, this.ActualWidth - coordinate - 1);
                        break;
                }
            }
            else
            {
                switch (horizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        // Vertical line: positions along the axis use Canvas.Top, and Left means
                        // the part starts 1 px above the coordinate.
                        Canvas.SetTop(thingToAlign, coordinate - 1);
                        break;
                    case HorizontalAlignment.Center:
                        Canvas.SetTop(thingToAlign, coordinate - (thingToAlign.ActualHeight / 2.0));
                        break;
                    case HorizontalAlignment.Stretch:
                        // check "HorizontalAlignment.Stretch:" branch for explanation
                        var minCoord = ZeroPositionCoordinate;
                        var maxCoord = MachineMaxCoordinate;
                        if (ReverseNumbers)
                        {
                            minCoord = MachineMaxCoordinate;
                            maxCoord = ZeroPositionCoordinate;
                        }

                        // The division is skipped only when both ends are zero, which is their
                        // default before CalculateLayoutRelatedThings has run with a real size.
                        if (minCoord == 0 && maxCoord == 0)
                            break;

                        var fullHeight = maxCoord - minCoord;
                        // Same proportional shift as in the horizontal case, using the part's
                        // height.
                        var stretchSize = (coordinate - minCoord) / fullHeight * thingToAlign.ActualHeight;
                        Canvas.SetTop(thingToAlign, coordinate - stretchSize);
                        break;
                    default:
                        // Canvas.Bottom is measured from the canvas bottom, so the part ends at
                        // the coordinate plus 1.
                        Canvas.SetBottom(thingToAlign, this.ActualHeight - coordinate - 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Every size change redoes the layout, because all pixel coordinates are derived from
        /// ActualWidth and ActualHeight.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RedrawAll();
        }

        /// <summary>
        /// Order matters: the layout values (center, marker size, end coordinates) must be
        /// recomputed before the bars are rebound and the positions mapped, because both steps read
        /// them.
        /// </summary>
        private void RedrawAll()
        {
            CalculateLayoutRelatedThings();
            RebindAllTheThings();
            RecalculateCurrentPosition();
        }

        /// <summary>
        /// Rebinds the outer line and repositions the zero and maximum labels. It needs the
        /// template parts, so it waits for _initialized.
        /// </summary>
        private void RebindAllTheThings()
        {
            if (!_initialized)
            {
                return;
            }

            SetupRangeBar();
            SetupRangeBoxes();
        }

        /// <summary>
        /// Binds the inner bar's length and start to InnerRangeSize and InnerRangeCoordinate, and
        /// its cross position to the center, along the current axis. The other dimension gets the
        /// fixed InnerLineThickness. It is called on every recalculation where start and end
        /// differ, so the bindings are rebuilt each time.
        /// </summary>
        private void SetupInnerRangeBar()
        {
            // ClearBindings from the utility extensions is applied to all four properties first,
            // because the previous call may have bound the other orientation's set.
            this.InnerRangeLineRectangle.ClearBindings(new List<DependencyProperty>()
            {
                WidthProperty, HeightProperty, Canvas.LeftProperty, Canvas.TopProperty
            });
            if (IsHorizontal)
            {
                // TemplatedParent resolves to this control, since the rectangle comes from its
                // template. The bar therefore follows later changes to these properties without
                // another call.
                this.InnerRangeLineRectangle.SetBinding(WidthProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(InnerRangeSize))
                });
                this.InnerRangeLineRectangle.SetBinding(Canvas.LeftProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(InnerRangeCoordinate))
                });
                this.InnerRangeLineRectangle.SetBinding(Canvas.TopProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(CenterY))
                });
                // The cross-axis thickness is fixed; only the length and position are bound.
                this.InnerRangeLineRectangle.Height = InnerLineThickness;
            }
            else
            {
                this.InnerRangeLineRectangle.Width = InnerLineThickness;
                this.InnerRangeLineRectangle.SetBinding(HeightProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(InnerRangeSize))
                });
                this.InnerRangeLineRectangle.SetBinding(Canvas.TopProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(InnerRangeCoordinate))
                });
                this.InnerRangeLineRectangle.SetBinding(Canvas.LeftProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(CenterX))
                });
            }
        }

        /// <summary>
        /// Places the zero and maximum labels so their text points away from the line. The label at
        /// the lower coordinate is aligned Right so it ends at its end point, and the one at the
        /// higher coordinate is aligned Left so it starts there.
        /// </summary>
        private void SetupRangeBoxes()
        {
            if (ReverseNumbers)
            {
                AlignItem(ZeroPositionLabel, ZeroPositionCoordinate, HorizontalAlignment.Left, VerticalAlignment.Center);
                AlignItem(MachineMaxPositionLabel, MachineMaxCoordinate, HorizontalAlignment.Right, VerticalAlignment.Center);
            }
            else
            {
                AlignItem(ZeroPositionLabel, ZeroPositionCoordinate, HorizontalAlignment.Right, VerticalAlignment.Center);
                AlignItem(MachineMaxPositionLabel, MachineMaxCoordinate, HorizontalAlignment.Left, VerticalAlignment.Center);
            }
        }

        /// <summary>
        /// Binds the outer line's length to MainLineSize and fixes its thickness. Unlike the inner
        /// bar, its Canvas position is not set here.
        /// </summary>
        private void SetupRangeBar()
        {
            this.OuterRangeLineRectangle.ClearBindings(new List<DependencyProperty>()
            {
                WidthProperty, HeightProperty
            });
            if (IsHorizontal)
            {
                this.OuterRangeLineRectangle.SetBinding(WidthProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(MainLineSize))
                });
                this.OuterRangeLineRectangle.Height = LineThickness;
            }
            else
            {
                this.OuterRangeLineRectangle.Width = LineThickness;
                this.OuterRangeLineRectangle.SetBinding(HeightProperty, new Binding()
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Path = new PropertyPath(nameof(MainLineSize))
                });
            }
        }

        /// <summary>
        /// Template parts, looked up by name in OnApplyTemplate. Each is null when the template has
        /// no part of that name or when the part isn't a FrameworkElement.
        /// </summary>
        private FrameworkElement? MachineMaxPositionLabel { get; set; }
        private FrameworkElement? ZeroPositionLabel { get; set; }
        private FrameworkElement? InnerRangeLineRectangle { get; set; }
        private FrameworkElement? PreviousEndPositionEndRectangle { get; set; }
        private FrameworkElement? PreviousEndPositionTextLabel { get; set; }
        private FrameworkElement? PreviousStartPositionTextLabel { get; set; }
        private FrameworkElement? PreviousStartPositionEndRectangle { get; set; }
        private FrameworkElement? EndPositionTextLabel { get; set; }
        private FrameworkElement? StartPositionTextLabel { get; set; }
        private FrameworkElement? EndPositionEndRectangle { get; set; }
        private FrameworkElement? StartPositionEndRectangle { get; set; }
        private FrameworkElement? CurrentPositionEndRectangle { get; set; }
        private FrameworkElement? CurrentPositionLabel { get; set; }
        private FrameworkElement? OuterRangeLineRectangle { get; set; }
        /// <summary>
        /// Fetches every named part and only then sets _initialized, so the recalculation code runs
        /// only after these fields are filled. It does not redraw by itself; placement waits for
        /// the next property change or size change.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MachineMaxPositionLabel = this.GetTemplateChild(nameof(MachineMaxPositionLabel)) as FrameworkElement;
            ZeroPositionLabel = this.GetTemplateChild(nameof(ZeroPositionLabel)) as FrameworkElement;
            InnerRangeLineRectangle = this.GetTemplateChild(nameof(InnerRangeLineRectangle)) as FrameworkElement;
            PreviousEndPositionEndRectangle = this.GetTemplateChild(nameof(PreviousEndPositionEndRectangle)) as FrameworkElement;
            PreviousEndPositionTextLabel = this.GetTemplateChild(nameof(PreviousEndPositionTextLabel)) as FrameworkElement;
            PreviousStartPositionEndRectangle = this.GetTemplateChild(nameof(PreviousStartPositionEndRectangle)) as FrameworkElement;
            PreviousStartPositionTextLabel = this.GetTemplateChild(nameof(PreviousStartPositionTextLabel)) as FrameworkElement;
            EndPositionTextLabel = this.GetTemplateChild(nameof(EndPositionTextLabel)) as FrameworkElement;
            StartPositionTextLabel = this.GetTemplateChild(nameof(StartPositionTextLabel)) as FrameworkElement;
            EndPositionEndRectangle = this.GetTemplateChild(nameof(EndPositionEndRectangle)) as FrameworkElement;
            StartPositionEndRectangle = this.GetTemplateChild(nameof(StartPositionEndRectangle)) as FrameworkElement;
            CurrentPositionEndRectangle = this.GetTemplateChild(nameof(CurrentPositionEndRectangle)) as FrameworkElement;
            CurrentPositionLabel = this.GetTemplateChild(nameof(CurrentPositionLabel)) as FrameworkElement;
            OuterRangeLineRectangle = this.GetTemplateChild(nameof(OuterRangeLineRectangle)) as FrameworkElement;



            _initialized = true;
        }

        /// <summary>
        /// Draws a 2 px tick across the line at the coordinate, size pixels long. Example,
        /// horizontal with CenterY 30 and size 15: Bottom gives Top 36.5, so the tick spans 36.5 to
        /// 51.5; Top gives 23.5, so it spans 23.5 to 38.5, across the center.
        /// </summary>
        private void SetupEndPositionRectangle(FrameworkElement endRectangle, double coordinate, double size, VerticalAlignment alignment)
        {
            // The part must be non-null, because unlike AlignItem there is no null check. Only the
            // four Canvas edges are cleared.
            endRectangle.SetValue(Canvas.LeftProperty, DependencyProperty.UnsetValue);
            endRectangle.SetValue(Canvas.TopProperty, DependencyProperty.UnsetValue);
            endRectangle.SetValue(Canvas.RightProperty, DependencyProperty.UnsetValue);
            endRectangle.SetValue(Canvas.BottomProperty, DependencyProperty.UnsetValue);

            if (IsHorizontal)
            {
                Canvas.SetLeft(endRectangle, coordinate);
                if (alignment == VerticalAlignment.Bottom)
                {
                    Canvas.SetTop(endRectangle, CenterY + (size / 2.0) - 1);
                }
                else
                {
                    Canvas.SetTop(endRectangle, CenterY - (size / 2.0) + 1);
                }

                endRectangle.Width = 2;
                endRectangle.Height = size;
            }
            else
            {
                if (alignment == VerticalAlignment.Bottom)
                {
                    Canvas.SetLeft(endRectangle, CenterX + (size / 2.0) - 1);
                }
                else
                {
                    Canvas.SetLeft(endRectangle, CenterX - (size / 2.0) + 1);
                }
                // Vertical line: the tick lies horizontally, with its left edge chosen by the
                // alignment and its top at the coordinate.
                Canvas.SetTop(endRectangle, coordinate);

                endRectangle.Width = size;
                endRectangle.Height = 2;
            }
        }

        /// <summary>
        /// Derives all layout values from the rendered size and the MachineRangeLabelBorderStyle
        /// resource. Example, horizontal 400x60 with style Height 20 and Width 30: MarkerSize is 30
        /// - 20 + 5 = 15 and outPadding is 35. Zero sits at 35 and the maximum at 365 (swapped with
        /// ReverseNumbers). MainLineSize is 400 - 70 = 330, and the center is (200, 30).
        /// </summary>
        private void CalculateLayoutRelatedThings()
        {
            // Before the first real layout the size is zero. Returning here keeps the earlier
            // values instead of producing negative marker sizes and paddings.
            if (this.ActualWidth < 1 || this.ActualHeight < 1)
                return;

            // The style's setter for the cross-axis size gives lineThickness, and the along-axis
            // one gives lineOffset.
            var (lineThickness, lineOffset) = GetSizesForStyle("MachineRangeLabelBorderStyle");

            MarkerSize = IsHorizontal 
                ? this.ActualHeight / 2.0 - lineThickness + LineThickness 
                : this.ActualWidth / 2.0 - lineThickness + LineThickness;

            var usefulSize = IsHorizontal ? this.ActualWidth : this.ActualHeight;
            // Padding at each end: the style's along-axis size plus the line thickness.
            var outPadding = lineOffset + LineThickness;

            var negativeOutPadding = usefulSize - outPadding;
            CenterX = this.ActualWidth / 2.0;
            CenterY = this.ActualHeight / 2.0;

            if (ReverseNumbers)
            {
                // ReverseNumbers puts zero at the far end (right or bottom) and the maximum at the
                // near end.
                ZeroPositionCoordinate = negativeOutPadding;
                MachineMaxCoordinate = outPadding;
            }
            else
            {
                ZeroPositionCoordinate = outPadding;
                MachineMaxCoordinate = negativeOutPadding;
            }

            // The smaller end coordinate equals the padding, so this subtracts the padding once
            // per end whichever way the numbers run.
            MainLineSize = usefulSize - (Math.Min(ZeroPositionCoordinate, MachineMaxCoordinate) * 2);
        }

        /// <summary>
        /// Reads two double setter values from a Style resource, swapping Height and Width by
        /// orientation. FindResource throws when the key isn't found and First throws when a setter
        /// is missing. The casts require Setter entries whose values are boxed doubles.
        /// </summary>
        private (double lineThickness, double lineOffset) GetSizesForStyle(string resourceKey)
        {
            var style = (Style)FindResource(resourceKey);
            var lineThickness = (double)(IsHorizontal
                ? ((Setter)style.Setters.First(s => ((Setter)s).Property == HeightProperty)).Value
                : ((Setter)style.Setters.First(s => ((Setter)s).Property == WidthProperty)).Value);
            var lineOffset = (double)(IsHorizontal
                ? ((Setter)style.Setters.First(s => ((Setter)s).Property == WidthProperty)).Value
                : ((Setter)style.Setters.First(s => ((Setter)s).Property == HeightProperty)).Value);
            return (lineThickness, lineOffset);
        }
    }
}
