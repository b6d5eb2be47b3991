/*
 * Plots time-stamped values as one SimplifiedPolyline in graph coordinates. Added items are
 * converted and appended to the line's Points as they arrive. Resets, removals, scale changes and
 * resizes rebuild the whole list from DataPoints. The collection handler is attached directly: it
 * moves with each DataPoints replacement, is dropped in Dispose and is re-attached in OnLoaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Visuals;

namespace Galroza.GraphMode.Parts
{
	[TemplatePart(Name = "PART_Line", Type = typeof(SimplifiedPolyline))]
	public class GraphLine : GraphPartBase
	{
		public Brush Stroke
		{
			get => (Brush)GetValue(StrokeProperty);
			set => SetValue(StrokeProperty, value);
		}

		public double StrokeThickness
		{
			get => (double)GetValue(StrokeThicknessProperty);
			set => SetValue(StrokeThicknessProperty, value);
		}

		/// <summary>
		/// Each brush set here is frozen when it can be. A brush that cannot be frozen shows a
		/// message box and is used unfrozen.
		/// </summary>
		public static readonly DependencyProperty StrokeProperty =
			DependencyProperty.Register(
				nameof(Stroke),
				typeof(Brush),
				typeof(GraphLine),
				new PropertyMetadata(null,
					(o, args) =>
					{
						if (args.NewValue != null &&
						    args.NewValue is Brush brush)
						{
							if (brush.CanFreeze)
							{
								brush.Freeze();
							}
							else
							{
								MessageBox.Show("Can't freeze brush!");
							}
						}
					}
				)
			);

		public static readonly DependencyProperty StrokeThicknessProperty =
			DependencyProperty.Register(
				nameof(StrokeThickness),
				typeof(double),
				typeof(GraphLine),
				new PropertyMetadata(0.0)
			);

		private static void DataPointsProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var s = (GraphLine)d;
			var o = (ObservableCollection<TimeSpanDataPoint>)e.OldValue;
			var p = (ObservableCollection<TimeSpanDataPoint>)e.NewValue;
			s.OnDataPointsChanged(o, p);
		}

		/// <summary>
		/// The old collection is unhooked and the line cleared before the new collection is hooked,
		/// so points from the two collections never mix.
		/// </summary>
		private void OnDataPointsChanged(ObservableCollection<TimeSpanDataPoint> oldPoints,
		                                 ObservableCollection<TimeSpanDataPoint> newPoints)
		{
			if (oldPoints != null)
			{
				oldPoints.CollectionChanged -= HandleGraphDataChanges;
			}

			_line?.Points?.Clear();

			if (newPoints != null)
			{
				newPoints.CollectionChanged += HandleGraphDataChanges;

				if (newPoints.Any())
				{
					RedrawAllPoints();
				}
			}
		}

		public override void Dispose()
		{
			base.Dispose();

			if (DataPoints != null)
			{
				DataPoints.CollectionChanged -= HandleGraphDataChanges;
			}
		}

		/// <summary>
		/// Removing the handler before adding it keeps it attached once across repeated loads. The
		/// full rebuild picks up changes made while the handler was detached.
		/// </summary>
		protected override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);
			if (DataPoints != null)
			{
				DataPoints.CollectionChanged -= HandleGraphDataChanges;
				DataPoints.CollectionChanged += HandleGraphDataChanges;
				HandleGraphReset();
			}
		}

		public static readonly DependencyProperty DataPointsProperty =
			DependencyProperty.Register(
				nameof(DataPoints),
				typeof(ObservableCollection<TimeSpanDataPoint>),
				typeof(GraphLine),
				new PropertyMetadata(null, DataPointsProperty_Changed)
			);

		public ObservableCollection<TimeSpanDataPoint> DataPoints
		{
			get => (ObservableCollection<TimeSpanDataPoint>)GetValue(DataPointsProperty);
			set => SetValue(DataPointsProperty, value);
		}

		private SimplifiedPolyline _line;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_line = GetTemplateChild("PART_Line") as SimplifiedPolyline;
		}

		override public void UpdateHorizontal()
		{
			RedrawAllPoints();
		}

		override public void UpdateVertical()
		{
			RedrawAllPoints();
		}

		protected override void GraphWidthChanged()
		{
			ResizeUnderlyingLine();
		}

		/// <summary>
		/// Only resizes and redraws once both the parent graph and the template line exist.
		/// </summary>
		private void ResizeUnderlyingLine()
		{
			if (ParentGraph != null &&
			    _line != null)
			{
				_line.Width = ParentGraph.GraphWidth;
				_line.Height = ParentGraph.GetUsableHeight();

				RedrawAllPoints();
			}
		}

		private bool HasDataPoints()
		{
			return DataPoints != null &&
			       DataPoints.Any();
		}

		/// <summary>
		/// Every action other than Add rebuilds from scratch, because only appends can be applied
		/// without recomputing existing points.
		/// </summary>
		private void HandleGraphDataChanges(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				HandleGraphReset();
			}
			else if (e.Action == NotifyCollectionChangedAction.Add)
			{
				HandleGraphItemsAdded(e.NewItems);
			}
			else
			{
				HandleGraphReset();
			}
		}

		/// <summary>
		/// Clears the line and re-appends every current data point. It is skipped until the
		/// template has supplied the line.
		/// </summary>
		private void HandleGraphReset()
		{
			if (_line is null)
			{
				return;
			}

			_line.Points.Clear();
			AddItemsToGraphLine(DataPoints);
		}

		private void HandleGraphItemsAdded(IList list)
		{
			AddItemsToGraphLine(list.Cast<TimeSpanDataPoint>());
		}

		/// <summary>
		/// Points are placed at global X positions with no segment offset, and the parent graph is
		/// then asked to scroll.
		/// </summary>
		private void AddItemsToGraphLine(IEnumerable<TimeSpanDataPoint> list)
		{
			if (ParentGraph is null ||
			    _line is null)
			{
				return;
			}

			foreach (var item in list)
			{
				_line.Points.Add(new Point(ValueToX(item.Time), ValueToY(item.Value)));
			}

			ParentGraph?.Scroll();
		}

		private double ValueToY(double value)
		{
			return ParentGraph.ValueToY(value);
		}

		private double ValueToX(System.TimeSpan time)
		{
			return ParentGraph.ValueToX(time);
		}

		/// <summary>
		/// Builds a fresh collection and assigns it in one step instead of appending to the
		/// existing Points one item at a time.
		/// </summary>
		private void RedrawAllPoints()
		{
			// Can't draw without:
			// ...these things
			if (_line is null ||
			    ParentGraph is null)
			{
				return;
			}

			if (!HasDataPoints())
			{
				return;
			}

			var polyPoints = new ObservableCollection<Point>();

			var linePoints = DataPoints
				.Select(
					dataPoint =>
						new Point
						{
							X = ValueToX(
								           dataPoint.Time
							           )
							,
							Y = ValueToY(dataPoint.Value)
						}
				)
				.ToList();

			foreach (var p in linePoints)
			{
				polyPoints.Add(p);
			}

			_line.Points = polyPoints;
		}

		/// <summary>
		/// Makes the control look up its default style by its own type.
		/// </summary>
		static GraphLine()
		{
			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(GraphLine),
				new FrameworkPropertyMetadata(typeof(GraphLine))
			);
		}
	}
}
