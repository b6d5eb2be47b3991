/*
 * A WPF shape that redraws whenever its point collection changes or is replaced. Each time its
 * geometry is read, it is rebuilt from the current points after Douglas-Peucker simplification at
 * half a pixel.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Galroza.GraphMode.Util;

namespace Galroza.GraphMode.Visuals
{
    /// <summary>
    /// A polyline that draws only the points that change its shape by more than half a pixel
    /// </summary>
    public class SimplifiedPolyline : Shape
    {
        private ObservableCollection<Point> _points;

        public SimplifiedPolyline()
        {
            Points = new ObservableCollection<Point>();
        }

        public ObservableCollection<Point> Points
        {
            get => _points;
            set
            {
                // The handler is moved from the old collection to the new one, so edits to the old
                // list no longer trigger a redraw.
                if (_points != null)
                {
                    _points.CollectionChanged -= OnPointsChanged;
                }

                // Assigning null installs an empty collection, so _points is never null after
                // construction.
                _points = value ?? new ObservableCollection<Point>();
                _points.CollectionChanged += OnPointsChanged;
                Redraw();
            }
        }

        private void OnPointsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Redraw();
        }

        /// <summary>
        /// Both the size and the picture depend on the points, so layout and rendering are
        /// invalidated together.
        /// </summary>
        private void Redraw()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                var geometry = new StreamGeometry();
                // Fewer than two points give an empty geometry, which draws nothing.
                if (_points == null || _points.Count < 2)
                {
                    return geometry;
                }

                // Passing true skips the radial pass. With two or more input points the result
                // keeps both ends, so simplified[0] exists.
                var simplified = LineSimplifier.SimplifyArray(_points.ToArray(), 0.5, true);
                using (var context = geometry.Open())
                {
                    // The figure is open and unfilled, so it is stroked as a line and not as a
                    // closed area.
                    context.BeginFigure(simplified[0], false, false);
                    context.PolyLineTo(simplified.Skip(1).ToList(), true, true);
                }

                // Freezing makes the geometry read-only.
                geometry.Freeze();
                return geometry;
            }
        }
    }
}
