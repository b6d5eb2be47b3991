/*
 * A plain holder that groups a Direct2D control, its line scene, a left offset and a start index
 * into a point collection. Callers set all of these.
 */
using System.Windows;
using System.Windows.Controls;
using Galroza.Direct2d;
using Galroza.GraphMode.Visuals;


namespace Galroza.GraphMode.Parts
{
    internal class HighPerformanceLineSegmentData
    {
        internal Direct2DControl Control { get; set; }
        internal HighPerformanceLineScene Scene { get; set; }
        internal double LeftOffset { get; set; }
        internal int PointCollectionStartOffset { get; set; }
    }
}
