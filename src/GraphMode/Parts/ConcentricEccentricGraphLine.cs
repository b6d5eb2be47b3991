/*
 * Plots a series of time-stamped values as a line split across a row of Direct2D-rendered segments
 * placed side by side on a canvas, and colours runs of points by their movement direction. Points
 * come from DataPoints, either replayed in full by RedrawAllPoints or appended one by one when the
 * collection raises Add. AddPoint converts each point into the current segment's local coordinates
 * and starts a new segment when a point-count or width limit is reached. It starts a new coloured
 * sub-segment when the direction changes. Segment objects survive redraws: ResetDrawnPoints
 * empties their sub-segments and rewinds the index fields, and the next fill reuses them in order.
 * The _segments collection drives the canvas children through OnSegmentsCollectionChanged, which
 * is hooked in OnLoaded and unhooked in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galroza.Data.GraphTypes;
using Galroza.Direct2d;
using Galroza.Direct2d.Extensions;
using Galroza.GraphMode.Visuals;
using Galroza.Util.Exceptions;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Galroza.GraphMode.Parts
{
	[TemplatePart(Name = "PART_LineCanvas", Type = typeof(Canvas))]
	public class ConcentricEccentricGraphLine : GraphPartBase
	{
		#region Fields

		/// <summary>
		/// Segment i is shown by canvas child i. Entries beyond the current index are kept after a
		/// redraw and reused by SetupNextSegment instead of being recreated.
		/// </summary>
		private readonly ObservableCollection<HighPerformanceLineSegmentData> _segments =
			new ObservableCollection<HighPerformanceLineSegmentData>();

		/// <summary>
		/// Starts at -1 because SetupNextSegment increments it before use, so the first
		/// EnsureFirstSegment call lands on segment 0.
		/// </summary>
		private int _currentSegmentIndex = -1;
		/// <summary>
		/// Direction of the last added point. While it is NotSetYet, no direction-based sub-segment
		/// split can happen.
		/// </summary>
		private Direction _currentDirection = Direction.NotSetYet;
		/// <summary>
		/// Set by Dispose so that a later OnLoaded knows it must re-subscribe to DataPoints and
		/// rebuild the drawing.
		/// </summary>
		private bool _disposed;

		#endregion

		#region Dependency Properties

		/// <summary>
		/// When false, every sub-segment takes StrokeColor and direction changes never split a run.
		/// Any change recolours and fully redraws.
		/// </summary>
		public static readonly DependencyProperty UseSecondaryColorProperty =
			DependencyProperty.Register(
				nameof(UseSecondaryColor),
				typeof(bool),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(true,
					(o, args) => ((ConcentricEccentricGraphLine)o).HandleGraphicsChanged()
				)
			);

		public static readonly DependencyProperty SecondaryStrokeColorProperty =
			DependencyProperty.Register(
				nameof(SecondaryStrokeColor),
				typeof(Color),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(default(Color),
					(o, args) => ((ConcentricEccentricGraphLine)o).HandleGraphicsChanged()
				)
			);

		/// <summary>
		/// Decides the maximum number of points to draw per segment/bitmap, used so that we don't keep updating and redrawing super-long,
		/// update-heavy polylines.
		/// </summary>
		public static readonly DependencyProperty MaxPointsPerSegmentProperty =
			DependencyProperty.Register(
				nameof(MaxPointsPerSegment),
				typeof(int),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(1000)
			);


		/// <summary>
		/// Decides when to start a new segment after a certain amount of width, rather than points. In other words, even if
		/// a segment has less than <see cref="MaxPointsPerSegment" />, a new segment (bitmap) will be created if its
		/// width would exceed this value.
		/// </summary>
		public static readonly DependencyProperty MaxWidthPerSegmentProperty =
			DependencyProperty.Register(
				nameof(MaxWidthPerSegment),
				typeof(double),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(500d)
			);

		/// <summary>
		/// Used for Eccentric runs, for Static and NotSetYet runs, and for everything when
		/// UseSecondaryColor is false.
		/// </summary>
		public static readonly DependencyProperty StrokeColorProperty =
			DependencyProperty.Register(
				nameof(StrokeColor),
				typeof(Color),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(default(Color),
					(o, args) => ((ConcentricEccentricGraphLine)o).HandleGraphicsChanged()
				)
			);

		public bool UseSecondaryColor
		{
			get => (bool)GetValue(UseSecondaryColorProperty);
			set => SetValue(UseSecondaryColorProperty, value);
		}

		public Direction InitialDirection
		{
			get => (Direction)GetValue(InitialDirectionProperty);
			set => SetValue(InitialDirectionProperty, value);
		}

		public Color SecondaryStrokeColor
		{
			get => (Color)GetValue(SecondaryStrokeColorProperty);
			set => SetValue(SecondaryStrokeColorProperty, value);
		}

		public int MaxPointsPerSegment
		{
			get => (int)GetValue(MaxPointsPerSegmentProperty);
			set => SetValue(MaxPointsPerSegmentProperty, value);
		}

		/// <summary>
		/// You probably actually want to set this, as it is used when creating new segments to
		/// actually size them. It is a bit of an illusion that we are constrained only to the same
		/// number of points as in the control's initial width, as we create new segments and move left for infinite
		/// scrolling.
		/// </summary>
		public double MaxWidthPerSegment
		{
			get => (double)GetValue(MaxWidthPerSegmentProperty);
			set => SetValue(MaxWidthPerSegmentProperty, value);
		}

		public Color StrokeColor
		{
			get => (Color)GetValue(StrokeColorProperty);
			set => SetValue(StrokeColorProperty, value);
		}

		/// <summary>
		/// Every new Direct2DControl gets this width, which is the same limit ShouldBeInNewSegment
		/// checks against local X.
		/// </summary>
		private double NewSegmentWidth => MaxWidthPerSegment;

		public static readonly DependencyProperty StrokeThicknessProperty =
			DependencyProperty.Register(
				nameof(StrokeThickness),
				typeof(double),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(0.0d,
					(o, args) => ((ConcentricEccentricGraphLine)o).HandleGraphicsChanged()
				)
			);

		/// <summary>
		/// Index in DataPoints of the next point to be added. It gives the start offset of new
		/// sub-segments and locates the previous point for bridging.
		/// </summary>
		private int _currentGlobalPointsIndex;
		/// <summary>
		/// Counts points written to the current segment across all its sub-segments, and is reset
		/// only when a new segment starts.
		/// </summary>
		private int _currentSegmentLocalPointsIndex;
		/// <summary>
		/// Position in the current scene's Segments list of the sub-segment that receives new
		/// points.
		/// </summary>
		private int _currentSubSegmentIndex;

		public double StrokeThickness
		{
			get => (double)GetValue(StrokeThicknessProperty);
			set => SetValue(StrokeThicknessProperty, value);
		}

		/// <summary>
		/// Replacing the collection moves the change subscription from the old collection to the
		/// new one and rebuilds the drawing.
		/// </summary>
		public static readonly DependencyProperty DataPointsProperty =
			DependencyProperty.Register(
				nameof(DataPoints),
				typeof(ObservableCollection<TimeSpanDataPoint>),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(null,
					(d, e) =>
					{
						var s = (ConcentricEccentricGraphLine)d;
						var o = (ObservableCollection<TimeSpanDataPoint>)e.OldValue;
						var p = (ObservableCollection<TimeSpanDataPoint>)e.NewValue;
						s.OnDataPointsChanged(o, p);
					}
				)
			);

		public ObservableCollection<TimeSpanDataPoint> DataPoints
		{
			get => (ObservableCollection<TimeSpanDataPoint>)GetValue(DataPointsProperty);
			set => SetValue(DataPointsProperty, value);
		}

		public static readonly DependencyProperty InitialDirectionProperty =
			DependencyProperty.Register(
				nameof(InitialDirection),
				typeof(Direction),
				typeof(ConcentricEccentricGraphLine),
				new PropertyMetadata(Direction.NotSetYet)
			);

		#endregion

		/// <summary>
		/// A split needs colouring on, a direction already seen, and a different direction on the
		/// new point. For example, Eccentric, Eccentric, Concentric splits at the third point, as
		/// does an Eccentric point followed by a NotSetYet one.
		/// </summary>
		private bool ShouldBeInNewSubSegment(TimeSpanDataPoint dataPoint)
		{
			return UseSecondaryColor &&
			       _currentDirection != Direction.NotSetYet &&
			       dataPoint.Direction != _currentDirection;
		}

		/// <summary>
		/// Every caller passes StrokeColor as defaultColor, so Static and NotSetYet fall back to
		/// the primary colour.
		/// </summary>
		private Color DetermineColor(Direction direction, Color defaultColor)
		{
			if (!UseSecondaryColor)
			{
				return StrokeColor;
			}

			switch (direction)
			{
				case Direction.Eccentric:
					return StrokeColor;

				case Direction.Concentric:
					return SecondaryStrokeColor;

				case Direction.NotSetYet:
				case Direction.Static:
				default:
					return defaultColor;
			}
		}

		private void ResetAllSegmentVariables()
		{
			_currentSegmentLocalPointsIndex = 0;
			_currentSubSegmentIndex = 0;
			_currentGlobalPointsIndex = 0;
			_currentDirection = Direction.NotSetYet;
		}

		/// <summary>
		/// Each sub-segment takes its colour from the first point with a set direction in its
		/// DataPoints range. For example, a sub-segment with offset 40 and 5 points scans
		/// DataPoints[40] through DataPoints[44]. A sub-segment with no points keeps its colour
		/// while colouring is on.
		/// </summary>
		private void UpdateSegmentProperties(HighPerformanceLineSegmentData segment)
		{
			segment.Scene.StrokeThickness = StrokeThickness;

			foreach (var subSegment in segment.Scene.Segments)
			{
				if (!UseSecondaryColor)
				{
					subSegment.Color = StrokeColor;
				}
				else if (subSegment.Points.Count >= 1)
				{
					var startOffset = ((SceneSegment)subSegment).PointCollectionStartOffset;
					var endOffset = startOffset + subSegment.Points.Count;

					var d = Direction.NotSetYet;

					for (var i = startOffset; i < endOffset; i++)
					{
						if (DataPoints[i].Direction != Direction.NotSetYet)
						{
							d = DataPoints[i].Direction;
							break;
						}
					}

					segment.Scene.StrokeThickness = StrokeThickness;
					subSegment.Color = DetermineColor(d, StrokeColor);
				}
			}
		}

		/// <summary>
		/// Recolours the existing scenes first, then discards and replays every point so new
		/// thickness and colours reach all of them.
		/// </summary>
		private void HandleGraphicsChanged()
		{
			CallOnAllSegments(UpdateSegmentProperties);
			ResetDrawnPoints();
			RedrawAllPoints();
		}

		/// <summary>
		/// The order of steps matters: the segment limit is checked before the direction split, so
		/// a point that both overflows and changes direction opens a new segment and then a new
		/// sub-segment inside it. The global index advances only after the point is stored.
		/// </summary>
		private void AddPoint(TimeSpanDataPoint dataPoint)
		{
			var currentSegment = GetCurrentSegment();
			var point = PointFromDataPoint(dataPoint, currentSegment);

			// Every time we start a new segment, we add the first point of the next segment
			// to guarantee not having gaps. For this reason, we need to know the original
			// point as opposed to the newly translated one which suddenly became the
			// leftmost point in the new segment
			var lastIndex = Math.Max(_currentGlobalPointsIndex - 1, 0);

			if (ShouldBeInNewSegment(point, currentSegment))
			{
				// Always snap segments to a multiple of 10 pixels horizontally so as to avoid
				// weird 'color splashes' if the same point belonging to two segments (which can
				// happen if the translations aren't perfect, which sometimes happens precisely due
				// to the fact that we use floats and not doubles) happens to end up slightly different
				// within each of the segments. We never get this problem when the points are drawn inside
				// the same segment themselves, because in that case we don't translate them at all, we just
				// take an offset of where to start reading the points in the main data array.

				var v = (int)Math.Floor(ValueToX(DataPoints[lastIndex].Time));
				// Worked example: a previous point at x 1237.6 floors to 1237, the remainder is 7,
				// and the new segment's left offset is 1230.
				var rest = v % 10;
				double snappedLeftOffset = v - rest;

				// The new segment starts reading at lastIndex, so the previous point is repeated
				// as its first point and the line has no gap between segments.
				SetupNextSegment(snappedLeftOffset, lastIndex, dataPoint.Direction);

				// The segment index has just advanced, so the point must be translated again
				// against the new segment's LeftOffset.
				currentSegment = GetCurrentSegment();
				point = PointFromDataPoint(dataPoint, currentSegment);
				var lastPoint = PointFromDataPoint(DataPoints[lastIndex], currentSegment);

				AddPointToSegment(currentSegment, lastPoint);
			}

			// On a direction change, the previous point is written again as the first point of the
			// new sub-segment so that the two colours join without a gap.
			if (ShouldBeInNewSubSegment(dataPoint))
			{
				SetupNextSubSegment(currentSegment, _currentGlobalPointsIndex, dataPoint.Direction);

				point = PointFromDataPoint(dataPoint, currentSegment);
				var lastPoint = PointFromDataPoint(DataPoints[lastIndex], currentSegment);

				AddPointToSegment(currentSegment, lastPoint);
			}

			AddPointToSegment(currentSegment, point);

			// Runs after the point is stored, so the split test for this point compared against
			// the previous direction.
			UpdateDirection(dataPoint);
			_currentGlobalPointsIndex++;
		}

		/// <summary>
		/// Only on the first change from NotSetYet to a real direction is the current segment
		/// recoloured, because its sub-segments were created before any direction was known.
		/// </summary>
		private void UpdateDirection(TimeSpanDataPoint dataPoint)
		{
			var oldDirection = _currentDirection;

			_currentDirection = dataPoint.Direction;

			if (oldDirection == Direction.NotSetYet &&
				_currentDirection != Direction.NotSetYet)
			{
				UpdateSegmentProperties(GetCurrentSegment());
			}
		}

		/// <summary>
		/// Either limit triggers a new segment. Example: with LeftOffset 500, a point at global x
		/// 1003 has local x 503, which is at least the default 500 width, so a new segment starts
		/// even with fewer than 1000 points.
		/// </summary>
		private bool ShouldBeInNewSegment(Point point, HighPerformanceLineSegmentData currentSegment)
		{
			var offsetIndex = _currentGlobalPointsIndex - currentSegment.PointCollectionStartOffset;

			return offsetIndex >= MaxPointsPerSegment ||
				   point.X >= MaxWidthPerSegment;
		}

		/// <summary>
		/// Points are stored as Point2F, so positions are narrowed to float here. If the
		/// sub-segment already holds a point at the write index, that point is overwritten;
		/// otherwise the new point is appended.
		/// </summary>
		private void AddPointToSegment(HighPerformanceLineSegmentData currentSegment, Point point)
		{
			var finalPoint = point.ToPoint2F();
			var subSegment = GetCurrentSubSegment(currentSegment);

			if (subSegment.Points.Count > _currentSegmentLocalPointsIndex)
			{
				subSegment.Points[_currentSegmentLocalPointsIndex] = finalPoint;
			}
			else
			{
				subSegment.Points.Add(finalPoint);
			}

			_currentSegmentLocalPointsIndex++;
		}

		private ISceneSegment GetCurrentSubSegment(HighPerformanceLineSegmentData currentSegment)
		{
			var list = currentSegment.Scene.Segments;

			if (list.Count < _currentSubSegmentIndex)
			{
				throw new ShouldNeverHappenException(
					$"Segment count is {list.Count} but it should be at least {_currentSubSegmentIndex}.  Something is wrong...");
			}

			return list[_currentSubSegmentIndex];
		}

		/// <summary>
		/// Subtracting the segment's LeftOffset makes X relative to that segment's own control. Y
		/// needs no shift because every control starts at the top.
		/// </summary>
		private Point PointFromDataPoint(TimeSpanDataPoint dataPoint, HighPerformanceLineSegmentData segment)
		{
			return new Point(
					ValueToX(dataPoint.Time) - segment.LeftOffset,
					ValueToY(dataPoint.Value)
				)
				;
		}

		private HighPerformanceLineScene CreateNewScene()
		{
			return new HighPerformanceLineScene(StrokeThickness);
		}

		/// <summary>
		/// Used when starting a new segment; the global index and last direction carry over.
		/// </summary>
		private void ResetCurrentSegmentVariables()
		{
			_currentSegmentLocalPointsIndex = 0;
			_currentSubSegmentIndex = 0;
		}

		/// <summary>
		/// _segments.Clear runs while OnSegmentsCollectionChanged is still attached, so the canvas
		/// children are removed before the handler is detached.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			if (DataPoints != null)
			{
				CollectionChangedEventManager.RemoveHandler(DataPoints, HandleGraphDataChanges);
			}

			CallOnAllSegments(seg => { seg.Scene.Dispose(); });
			ResetAllSegmentVariables();
			_segments.Clear();
			_segments.CollectionChanged -= OnSegmentsCollectionChanged;
			_disposed = true;
		}

		/// <summary>
		/// The segments handler is hooked before EnsureFirstSegment so that an appended first
		/// segment reaches the canvas. After a Dispose, the DataPoints handler is removed and
		/// re-added so it is attached exactly once, and the line is rebuilt.
		/// </summary>
		protected override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);
			_segments.CollectionChanged += OnSegmentsCollectionChanged;
			EnsureFirstSegment();

			if (_disposed)
			{
				if (DataPoints != null)
				{
					CollectionChangedEventManager.RemoveHandler(DataPoints, HandleGraphDataChanges);
					CollectionChangedEventManager.AddHandler(DataPoints, HandleGraphDataChanges);
				}

				ResetDrawnPoints();
				RedrawAllPoints();
				_disposed = false;
			}
		}

		/// <summary>
		/// Creates segment 0 at left offset 0, reading from data index 0.
		/// </summary>
		private void EnsureFirstSegment()
		{
			if (_segments.Count == 0)
			{
				SetupNextSegment(0, 0, Direction.NotSetYet);
			}
		}

		/// <summary>
		/// CollectionChangedEventManager attaches the handler as a weak event listener, so the data
		/// collection does not keep this control alive.
		/// </summary>
		private void OnDataPointsChanged(ObservableCollection<TimeSpanDataPoint> oldPoints,
			ObservableCollection<TimeSpanDataPoint> newPoints)
		{
			if (oldPoints != null)
			{
				CollectionChangedEventManager.RemoveHandler(oldPoints, HandleGraphDataChanges);
			}

			if (newPoints != null)
			{
				CollectionChangedEventManager.AddHandler(newPoints, HandleGraphDataChanges);
			}

			ResetDrawnPoints();

			if (HasDataPoints())
			{
				RedrawAllPoints();
			}
		}

		/// <summary>
		/// A horizontal scale change moves every X value, so all points are replayed.
		/// </summary>
		override public void UpdateHorizontal()
		{
			ResetDrawnPoints();
			RedrawAllPoints();
		}

		/// <summary>
		/// The height is taken from the parent before the redraw so that new Y values fit.
		/// </summary>
		override public void UpdateVertical()
		{
			Height = ParentGraph.GetUsableHeight();
			ResetDrawnPoints();
			RedrawAllPoints();
		}

		protected override void GraphWidthChanged()
		{
			if (ParentGraph != null)
			{
				Width = ParentGraph.GraphWidth;
			}
		}

		private bool HasDataPoints()
		{
			return DataPoints != null &&
				   DataPoints.Any();
		}

		/// <summary>
		/// Add extends the line incrementally. Reset only clears the drawing. Remove, Replace and
		/// Move shift indices that the segments' start offsets depend on, so they rebuild
		/// everything.
		/// </summary>
		private void HandleGraphDataChanges(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					AddItemsToGraphLine(e.NewItems.Cast<TimeSpanDataPoint>());
					break;

				case NotifyCollectionChangedAction.Reset:
					ResetDrawnPoints();
					break;

				default:
					ResetDrawnPoints();
					RedrawAllPoints();
					break;
			}
		}

		private double ValueToY(double value)
		{
			return ParentGraph.ValueToY(value);
		}

		private double ValueToX(TimeSpan time)
		{
			return ParentGraph.ValueToX(time);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			Console.WriteLine(
				$"Resized from: {sizeInfo.PreviousSize.Width}x{sizeInfo.PreviousSize.Height} to {sizeInfo.NewSize.Width}x{sizeInfo.NewSize.Height}");
		}

		private void CallOnAllSegments(Action<HighPerformanceLineSegmentData> action)
		{
			foreach (var segment in _segments)
			{
				action(segment);
			}
		}

		private HighPerformanceLineSegmentData GetCurrentSegment()
		{
			return _segments[_currentSegmentIndex];
		}

		private void AddSegment(HighPerformanceLineSegmentData segment)
		{
			_segments.Add(segment);
		}

		/// <summary>
		/// Appends a new control and scene when no segment follows the current one, and otherwise
		/// reuses the following segment with new offsets. It then advances the index, resets the
		/// per-segment counters and opens the first sub-segment. A reused segment keeps its control
		/// width.
		/// </summary>
		private void SetupNextSegment(double leftOffset, int pointCollectionStartOffset, Direction direction)
		{
			HighPerformanceLineSegmentData segment;

			// Append new segment
			if (_segments.Count <= (_currentSegmentIndex + 1))
			{
				var scene = CreateNewScene();

				var control = new Direct2DControl
				{
					Scene = scene,
					Width = NewSegmentWidth,
					Height = ParentGraph.GetUsableHeight()
				};

				segment = new HighPerformanceLineSegmentData
				{
					Control = control,
					Scene = scene,
					LeftOffset = leftOffset,
					PointCollectionStartOffset = pointCollectionStartOffset
				};

				// Adding raises CollectionChanged, which places the new control on the canvas. A
				// reused segment raises nothing, which is why RedrawAllPoints ends with
				// UpdateSegmentsContainer.
				AddSegment(segment);
			}
			else // Reuse next segment
			{
				segment = _segments[_currentSegmentIndex + 1];
				segment.LeftOffset = leftOffset;
				segment.PointCollectionStartOffset = pointCollectionStartOffset;
			}

			_currentSegmentIndex++;
			ResetCurrentSegmentVariables();
			SetupNextSubSegment(segment, pointCollectionStartOffset, direction);
		}

		private void SetupNextSubSegment(HighPerformanceLineSegmentData currentSegment,
			int pointCollectionStartOffset, Direction direction)
		{
			// The sub-segment records where its points start in DataPoints, which
			// UpdateSegmentProperties uses later to find its direction.
			currentSegment.Scene.Segments.Add(
				new SceneSegment(
					DetermineColor(direction, StrokeColor),
					pointCollectionStartOffset
				)
			);

			_currentSubSegmentIndex = currentSegment.Scene.Segments.Count - 1;
		}

		private void OnSegmentsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			if (_canvas is null)
			{
				return;
			}

			UpdateSegmentsContainer();
		}

		/// <summary>
		/// Excess children are removed first, so AddOrUpdateCanvasChildren never sees more children
		/// than segments.
		/// </summary>
		private void UpdateSegmentsContainer()
		{
			RemoveExcessChildren();
			AddOrUpdateCanvasChildren();
		}

		/// <summary>
		/// Example: with 2 children and 3 segments, i = 2 adds the third control, and then all
		/// three get their Left offset and height refreshed.
		/// </summary>
		private void AddOrUpdateCanvasChildren()
		{
			var currentChildCount = _canvas.Children.Count;
			var newSegmentCount = _segments.Count;
			var maxIter = Math.Max(currentChildCount, newSegmentCount);

			for (var i = 0; i < maxIter; i++)
			{
				if (i >= currentChildCount &&
					i < newSegmentCount)
				{
					_canvas.Children.Add(_segments[i].Control);
				}

				Canvas.SetLeft(_canvas.Children[i], _segments[i].LeftOffset);
				((FrameworkElement)_canvas.Children[i]).Height = ParentGraph.GetUsableHeight();
			}
		}

		/// <summary>
		/// The loop walks downwards so that RemoveAt does not shift indices it has yet to visit.
		/// Example: with 5 children and 3 segments, it removes index 4 and then index 3.
		/// </summary>
		private void RemoveExcessChildren()
		{
			var currentChildCount = _canvas.Children.Count;
			int newSegmentCount = _segments.Count;
			var maxIter = Math.Max(currentChildCount, newSegmentCount) - 1;

			for (var i = maxIter; i >= 0; i--)
			{
				if (i >= newSegmentCount &&
					i < currentChildCount)
				{
					_canvas.Children.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Empties every scene but keeps the segment objects for reuse, then reopens one empty
		/// sub-segment on segment 0. It does nothing until the template supplies the canvas.
		/// </summary>
		private void ResetDrawnPoints()
		{
			if (_canvas is null)
			{
				return;
			}

			CallOnAllSegments(
				(s) =>
				{
					while (s.Scene.Segments.Count > 0)
					{
						s.Scene.Segments.RemoveAt(s.Scene.Segments.Count - 1);
					}
				}
			);

			UpdateSegmentsContainer();

			_currentSegmentIndex = 0;
			ResetAllSegmentVariables();

			if (_segments.Count > 0)
			{
				SetupNextSubSegment(_segments[0], 0, Direction.NotSetYet);
			}
		}

		/// <summary>
		/// Replays every data point from segment 0. StackFrame(1) only names the caller in the log
		/// line.
		/// </summary>
		private void RedrawAllPoints()
		{
			if (!ReadyToDraw())
			{
				return;
			}

			EnsureFirstSegment();

			var stackFrame = new StackFrame(1);
			var method = stackFrame.GetMethod();
			Console.WriteLine(
				$"REDRAW ALL POINTS CALLED!  SHOULD HAPPEN SPARINGLY! Called from: {method.DeclaringType?.Name}.{method.Name} -- Our Size is: {Width}x{Height} -- Number of Points: {DataPoints.Count}");

			_currentSegmentIndex = 0;
			ResetAllSegmentVariables();

			foreach (var p in DataPoints)
			{
				AddPoint(p);
			}

			// Reused segments changed LeftOffset without raising CollectionChanged, so their
			// canvas positions are refreshed here.
			UpdateSegmentsContainer();
		}

		private bool ReadyToDraw()
		{
			return _canvas != null &&
				   ParentGraph != null &&
				   HasDataPoints();
		}

		/// <summary>
		/// Adds points incrementally to the current segment and then asks the parent graph to
		/// scroll. Nothing is drawn before the template and parent are available.
		/// </summary>
		private void AddItemsToGraphLine(IEnumerable<TimeSpanDataPoint> list)
		{
			if (ParentGraph is null ||
				_canvas is null)
			{
				return;
			}

			foreach (var point in list)
			{
				AddPoint(point);
			}

			ParentGraph?.Scroll();
		}

		private Canvas _canvas;

		/// <summary>
		/// The canvas can arrive after DataPoints is already set, so any existing points are drawn
		/// as soon as it is found.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_canvas = GetTemplateChild("PART_LineCanvas") as Canvas;

			if (_canvas != null)
			{
				EnsureFirstSegment();

				if (HasDataPoints())
				{
					RedrawAllPoints();
				}
			}
		}

		public override string ToString()
		{
			return
				$"{nameof(ConcentricEccentricGraphLine)}: {Width}x{Height}, {_segments.Count} Segments, {DataPoints?.Count ?? 0} Data Points";
		}

		/// <summary>
		/// Makes the control look up its default style by its own type.
		/// </summary>
		static ConcentricEccentricGraphLine()
		{
			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(ConcentricEccentricGraphLine),
				new FrameworkPropertyMetadata(typeof(ConcentricEccentricGraphLine))
			);
		}
	}
}
