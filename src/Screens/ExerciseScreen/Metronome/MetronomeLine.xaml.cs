/*
 * Draws a horizontal position gauge: a line from a zero mark to a machine-max mark, with a
 * current-position marker and optional start and end markers with a range between them. Changing
 * any of the inputs StartPosition, EndPosition, CurrentPosition or MachineMax runs
 * RecalculateCurrentPosition. That method maps each value to a pixel X and sets visibilities, the
 * range, the brush and the label text. OnRenderSizeChanged first derives the pixel frame from
 * ActualWidth and ActualHeight and then recalculates, because the mapping reads that frame. The
 * results are stored as dependency properties, which bindings can observe.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galroza.Screens.ExerciseScreen.Metronome
{
	public partial class MetronomeLine : UserControl
	{
		/// <summary>
		/// Padding in pixels. MarginX insets the zero mark and spaces each label from its marker.
		/// MarginY is taken off both the top and the bottom to get EndPointHeight.
		/// </summary>
		private const int MarginX = 10;
		private const int MarginY = 10;

		/// <summary>
		/// Only the four inputs have change callbacks. Setting the output properties inside
		/// RecalculateCurrentPosition therefore never re-enters it.
		/// </summary>
		public static readonly DependencyProperty StartPositionProperty =
			DependencyProperty.Register(nameof(StartPosition),
										typeof(decimal?),
										typeof(MetronomeLine),
										new PropertyMetadata(null, (o, args) =>
										{
											((MetronomeLine) o).RecalculateCurrentPosition();
										}));

		public static readonly DependencyProperty EndPositionProperty =
			DependencyProperty.Register(nameof(EndPosition),
										typeof(decimal?),
										typeof(MetronomeLine),
										new PropertyMetadata(null, (o, args) =>
										{
											((MetronomeLine) o).RecalculateCurrentPosition();
										}));

		public static readonly DependencyProperty CurrentPositionProperty =
			DependencyProperty.Register(nameof(CurrentPosition),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d, (o, args) =>
										{
											((MetronomeLine) o).RecalculateCurrentPosition();
										}));

		/// <summary>
		/// The default is 0. CalculateCurrentX then has a total length of 0, so a position of 0
		/// maps to ZeroPositionX and any other position maps to MachineMaxX.
		/// </summary>
		public static readonly DependencyProperty MachineMaxProperty =
			DependencyProperty.Register(nameof(MachineMax),
										typeof(decimal),
										typeof(MetronomeLine),
										new PropertyMetadata(0M, (o, args) =>
										{
											((MetronomeLine) o).RecalculateCurrentPosition();
										}));

		/// <summary>
		/// The pixel properties from here on are all 0 until the first render size change. Any
		/// recalculation before then maps every X to 0.
		/// </summary>
		public static readonly DependencyProperty CenterXProperty =
			DependencyProperty.Register(nameof(CenterX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty CenterYProperty =
			DependencyProperty.Register(nameof(CenterY),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty EndPointHeightProperty =
			DependencyProperty.Register(nameof(EndPointHeight),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty StartPositionXProperty =
			DependencyProperty.Register(nameof(StartPositionX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty EndPositionXProperty =
			DependencyProperty.Register(nameof(EndPositionX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty MainLineWidthProperty =
			DependencyProperty.Register(nameof(MainLineWidth),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty CurrentPositionXProperty =
			DependencyProperty.Register(nameof(CurrentPositionX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty MarkerSizeProperty =
			DependencyProperty.Register(nameof(MarkerSize),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty ZeroPositionXProperty =
			DependencyProperty.Register(nameof(ZeroPositionX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		public static readonly DependencyProperty MachineMaxXProperty =
			DependencyProperty.Register(nameof(MachineMaxX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		/// <summary>
		/// Start and end markers begin collapsed and are shown only while their position is
		/// non-null.
		/// </summary>
		public static readonly DependencyProperty EndPositionVisibilityProperty =
			DependencyProperty.Register(nameof(EndPositionVisibility),
										typeof(Visibility),
										typeof(MetronomeLine),
										new PropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty StartPositionVisibilityProperty =
			DependencyProperty.Register(nameof(StartPositionVisibility),
										typeof(Visibility),
										typeof(MetronomeLine),
										new PropertyMetadata(Visibility.Collapsed));

		/// <summary>
		/// When both ends are set, FullRangeBrush is copied to OuterRangeBrush; otherwise
		/// InnerRangeBrush is copied. Changing a brush has no callback, so OuterRangeBrush picks up
		/// the new brush only on the next recalculation.
		/// </summary>
		public static readonly DependencyProperty FullRangeBrushProperty =
			DependencyProperty.Register(nameof(FullRangeBrush),
										typeof(Brush),
										typeof(MetronomeLine),
										new PropertyMetadata(null));

		public static readonly DependencyProperty InnerRangeBrushProperty =
			DependencyProperty.Register(nameof(InnerRangeBrush),
										typeof(Brush),
										typeof(MetronomeLine),
										new PropertyMetadata(null));

		public static readonly DependencyProperty RangeWidthProperty =
			DependencyProperty.Register(nameof(RangeWidth),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		/// <summary>
		/// Visible by default, but RecalculateCurrentPosition collapses it unless both ends are set
		/// and differ.
		/// </summary>
		public static readonly DependencyProperty InnerRangeVisibilityProperty =
			DependencyProperty.Register(nameof(InnerRangeVisibility),
										typeof(Visibility),
										typeof(MetronomeLine),
										new PropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty OuterRangeBrushProperty =
			DependencyProperty.Register(nameof(OuterRangeBrush),
										typeof(Brush),
										typeof(MetronomeLine),
										new PropertyMetadata(null));

		public static readonly DependencyProperty InnerRangeXProperty =
			DependencyProperty.Register(nameof(InnerRangeX),
										typeof(double),
										typeof(MetronomeLine),
										new PropertyMetadata(0d));

		/// <summary>
		/// Set with two decimals and a trailing inch mark, for example Start 12.50".
		/// </summary>
		public static readonly DependencyProperty StartPositionTextProperty =
			DependencyProperty.Register(nameof(StartPositionText),
										typeof(string),
										typeof(MetronomeLine),
										new PropertyMetadata(null));

		public static readonly DependencyProperty EndPositionTextProperty =
			DependencyProperty.Register(nameof(EndPositionText),
										typeof(string),
										typeof(MetronomeLine),
										new PropertyMetadata(null));

		public decimal? StartPosition
		{
			get => (decimal?) GetValue(StartPositionProperty);
			set => SetValue(StartPositionProperty, value);
		}

		public decimal? EndPosition
		{
			get => (decimal?) GetValue(EndPositionProperty);
			set => SetValue(EndPositionProperty, value);
		}

		public double CurrentPosition
		{
			get => (double) GetValue(CurrentPositionProperty);
			set => SetValue(CurrentPositionProperty, value);
		}

		public decimal MachineMax
		{
			get => (decimal) GetValue(MachineMaxProperty);
			set => SetValue(MachineMaxProperty, value);
		}

		public double CenterX
		{
			get => (double) GetValue(CenterXProperty);
			set => SetValue(CenterXProperty, value);
		}

		public double CenterY
		{
			get => (double) GetValue(CenterYProperty);
			set => SetValue(CenterYProperty, value);
		}

		public double EndPointHeight
		{
			get => (double) GetValue(EndPointHeightProperty);
			set => SetValue(EndPointHeightProperty, value);
		}

		public double StartPositionX
		{
			get => (double) GetValue(StartPositionXProperty);
			set => SetValue(StartPositionXProperty, value);
		}

		public double EndPositionX
		{
			get => (double) GetValue(EndPositionXProperty);
			set => SetValue(EndPositionXProperty, value);
		}

		public double MainLineWidth
		{
			get => (double) GetValue(MainLineWidthProperty);
			set => SetValue(MainLineWidthProperty, value);
		}

		public double CurrentPositionX
		{
			get => (double) GetValue(CurrentPositionXProperty);
			set => SetValue(CurrentPositionXProperty, value);
		}

		public double MarkerSize
		{
			get => (double) GetValue(MarkerSizeProperty);
			set => SetValue(MarkerSizeProperty, value);
		}

		public double ZeroPositionX
		{
			get => (double) GetValue(ZeroPositionXProperty);
			set => SetValue(ZeroPositionXProperty, value);
		}

		public double MachineMaxX
		{
			get => (double) GetValue(MachineMaxXProperty);
			set => SetValue(MachineMaxXProperty, value);
		}

		public Visibility EndPositionVisibility
		{
			get => (Visibility) GetValue(EndPositionVisibilityProperty);
			set => SetValue(EndPositionVisibilityProperty, value);
		}

		public Visibility StartPositionVisibility
		{
			get => (Visibility) GetValue(StartPositionVisibilityProperty);
			set => SetValue(StartPositionVisibilityProperty, value);
		}

		public Brush FullRangeBrush
		{
			get => (Brush) GetValue(FullRangeBrushProperty);
			set => SetValue(FullRangeBrushProperty, value);
		}

		public Brush InnerRangeBrush
		{
			get => (Brush) GetValue(InnerRangeBrushProperty);
			set => SetValue(InnerRangeBrushProperty, value);
		}

		public double RangeWidth
		{
			get => (double) GetValue(RangeWidthProperty);
			set => SetValue(RangeWidthProperty, value);
		}

		public Visibility InnerRangeVisibility
		{
			get => (Visibility) GetValue(InnerRangeVisibilityProperty);
			set => SetValue(InnerRangeVisibilityProperty, value);
		}

		public Brush OuterRangeBrush
		{
			get => (Brush) GetValue(OuterRangeBrushProperty);
			set => SetValue(OuterRangeBrushProperty, value);
		}

		public double InnerRangeX
		{
			get => (double) GetValue(InnerRangeXProperty);
			set => SetValue(InnerRangeXProperty, value);
		}

		public string StartPositionText
		{
			get => (string) GetValue(StartPositionTextProperty);
			set => SetValue(StartPositionTextProperty, value);
		}

		public string EndPositionText
		{
			get => (string) GetValue(EndPositionTextProperty);
			set => SetValue(EndPositionTextProperty, value);
		}

		public MetronomeLine()
		{
			InitializeComponent();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			// Layout must run before positions are mapped, because CalculateCurrentX reads
			// ZeroPositionX and MachineMaxX. In the other order, positions would be mapped against
			// the previous size.
			CalculateLayoutRelatedThings();

			RecalculateCurrentPosition();
		}

		/// <summary>
		/// Every value is placed as a fraction of the line from ZeroPositionX to MachineMaxX, with
		/// MachineMax as full scale. CurrentPositionX is always recomputed. A null start or end
		/// collapses its marker but leaves its last X in place.
		/// </summary>
		private void RecalculateCurrentPosition()
		{
			CurrentPositionX = CalculateCurrentX(0, MachineMax, CurrentPosition);

			if (StartPosition != null)
			{
				StartPositionVisibility = Visibility.Visible;
				StartPositionX = CalculateCurrentX(0, MachineMax, (double)StartPosition.Value);
			}
			else
			{
				StartPositionVisibility = Visibility.Collapsed;
			}

			if (EndPosition != null)
			{
				EndPositionVisibility = Visibility.Visible;
				EndPositionX = CalculateCurrentX(0, MachineMax, (double)EndPosition.Value);
			}
			else
			{
				EndPositionVisibility = Visibility.Collapsed;
			}

			// The range is shown only when both ends exist. With one end or none, it is collapsed
			// and OuterRangeBrush takes InnerRangeBrush instead.
			if (StartPosition != null && EndPosition != null)
			{
				InnerRangeVisibility = Visibility.Visible;

				// Equal ends are a static hold. One right-aligned label reads Static, and the end
				// marker and the range are hidden. The early return leaves RangeWidth,
				// InnerRangeX, OuterRangeBrush and EndPositionText as the last call set them.
				if (StartPosition == EndPosition)
				{
					RightAlign(StartPositionTextLabel, StartPositionX);
					EndPositionVisibility = Visibility.Collapsed;
					InnerRangeVisibility = Visibility.Collapsed;
					StartPositionText = $"Static {StartPosition.Value:F2}\"";
					return;
				}

				// Start may lie on either side of end, so the range runs from the smaller X to the
				// larger. Example: start X 290 and end X 110 give leftX 110 and rightX 290, so
				// RangeWidth is 180 and InnerRangeX is the midpoint, 200.
				var rightX = Math.Max(StartPositionX, EndPositionX);
				var leftX = Math.Min(StartPositionX, EndPositionX);

				RangeWidth = rightX - leftX;

				InnerRangeX = (leftX + rightX) / 2;

				OuterRangeBrush = FullRangeBrush;

				StartPositionText = $"Start {StartPosition.Value:F2}\"";
				EndPositionText = $"End {EndPosition.Value:F2}\"";

				// Labels face away from the range. The left end's label is right-aligned so it
				// sits left of its marker, and the right end's label is left-aligned. The
				// tolerance absorbs double rounding when start is the left end.
				if (Math.Abs(StartPositionX - leftX) < 0.001) // Close enough considering the real-world picture
				{
					RightAlign(StartPositionTextLabel, StartPositionX);
					LeftAlign(EndPositionTextLabel, EndPositionX);
				}
				else
				{
					LeftAlign(StartPositionTextLabel, StartPositionX);
					RightAlign(EndPositionTextLabel, EndPositionX);
				}
			}
			else
			{
				InnerRangeVisibility = Visibility.Collapsed;
				OuterRangeBrush = InnerRangeBrush;
			}
		}

		/// <summary>
		/// Anchors the element's right edge at positionX. Canvas.Left is cleared first because a
		/// Canvas ignores Right while Left is set, and an earlier call may have left-aligned this
		/// element. Right is an offset from the far edge: width 400 and X 110 give 290. The right
		/// margin keeps MarginX pixels between the text and the marker.
		/// </summary>
		private void RightAlign(FrameworkElement thingToRightAlign, double positionX)
		{
			thingToRightAlign.SetValue(Canvas.LeftProperty, DependencyProperty.UnsetValue);
			Canvas.SetRight(thingToRightAlign, ActualWidth - positionX);
			thingToRightAlign.Margin = new Thickness(0, 0, MarginX, 0);
		}

		/// <summary>
		/// Mirror of RightAlign. It clears Canvas.Right, puts Left at positionX and adds a left
		/// margin of MarginX, so the text starts just past the marker.
		/// </summary>
		private void LeftAlign(FrameworkElement thingToLeftAlign, double positionX)
		{
			thingToLeftAlign.SetValue(Canvas.RightProperty, DependencyProperty.UnsetValue);
			Canvas.SetLeft(thingToLeftAlign, positionX);
			thingToLeftAlign.Margin = new Thickness(MarginX, 0, 0, 0);
		}

		/// <summary>
		/// Maps a position linearly onto the pixels between ZeroPositionX and MachineMaxX and
		/// clamps it at both ends. The distance from leftMost is taken as an absolute value, so
		/// with leftMost 0 a position of -5 maps like 5. Example: ZeroPositionX 20, MachineMaxX
		/// 380, a range of 0 to 36 and a position of 9 give a fraction of 0.25 of 360 pixels, so X
		/// is 110.
		/// </summary>
		private double CalculateCurrentX(decimal leftMost, decimal rightMost, double currentPosition)
		{
			const double ratioSoLengthsUsed = 1;

			var leftMostX = ZeroPositionX;
			var rightMostX = MachineMaxX;

			var totalLength = (double) Math.Abs(rightMost - leftMost) * ratioSoLengthsUsed;

			var lengthToCurrent = Math.Abs((double) leftMost - currentPosition) * ratioSoLengthsUsed;

			// When the cable is fully retracted
			if (lengthToCurrent <= 0) return leftMostX;

			// When the cable is fully extended
			if (lengthToCurrent >= totalLength) return rightMostX;

			// This line is reached only when lengthToCurrent is above 0 and below totalLength, so
			// totalLength is positive and the division cannot be by zero.
			var currentRange = lengthToCurrent / totalLength;

			var xRange = rightMostX - leftMostX;

			return leftMostX + currentRange * xRange;
		}

		/// <summary>
		/// Derives the pixel frame from the control's size. Example for 400 by 60: EndPointHeight
		/// is 40, MarkerSize 20 and ZeroPositionX 20. CenterX is 200, CenterY 30, MainLineWidth 360
		/// and MachineMaxX 380, leaving ZeroPositionX of padding at each end. A height below 20
		/// makes EndPointHeight and MarkerSize negative.
		/// </summary>
		private void CalculateLayoutRelatedThings()
		{
			EndPointHeight = ActualHeight - (MarginY * 2);
			MarkerSize = EndPointHeight / 2; // Caps should be half the height of the endpoints
			ZeroPositionX = MarginX + (MarkerSize / 2);
			CenterX = ActualWidth / 2;
			CenterY = ActualHeight / 2;
			MainLineWidth = ActualWidth - (ZeroPositionX * 2);
			MachineMaxX = ActualWidth - ZeroPositionX;
		}
	}
}
