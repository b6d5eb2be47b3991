/*
 * Draws a line scene with WPF geometry: each segment with two or more points becomes a frozen
 * stream geometry stroked in the segment's colour at the scene's stroke thickness. Assigning a
 * scene moves the Changed subscription from the old scene to the new one and requests a redraw.
 * Each Changed event requests another redraw, so OnRender draws the scene's current segments.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Galroza.GraphMode.Visuals;

namespace Galroza.Direct2d
{
    /// <summary>
    /// Draws a HighPerformanceLineScene: each segment as a polyline in its own colour
    /// </summary>
    public class Direct2DControl : FrameworkElement
    {
        private HighPerformanceLineScene _scene;

        public HighPerformanceLineScene Scene
        {
            get => _scene;
            set
            {
                // Unsubscribing stops the replaced scene from triggering redraws here and from
                // holding a reference to this control.
                if (_scene != null)
                {
                    _scene.Changed -= OnSceneChanged;
                }

                _scene = value;
                if (_scene != null)
                {
                    _scene.Changed += OnSceneChanged;
                }

                InvalidateVisual();
            }
        }

        private void OnSceneChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_scene == null)
            {
                return;
            }

            // A segment needs at least two points to form a line, so shorter ones are skipped.
            foreach (var segment in _scene.Segments.Where(s => s.Points.Count >= 2))
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    var first = segment.Points[0];
                    // The figure is open and unfilled; the remaining points are joined as stroked
                    // lines with smooth joins.
                    context.BeginFigure(new Point(first.X, first.Y), false, false);
                    context.PolyLineTo(segment.Points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, true);
                }

                // Freezing makes the geometry immutable, so WPF needs no change tracking for it.
                geometry.Freeze();
                drawingContext.DrawGeometry(null, new Pen(new SolidColorBrush(segment.Color), _scene.StrokeThickness), geometry);
            }
        }
    }
}
