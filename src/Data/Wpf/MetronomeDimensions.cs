/*
 * Immutable placement and size for the metronome, as a WPF margin plus width and height. The
 * values are chosen per machine and, for Omni, per pulley.
 */
using System.Windows;

namespace Galroza.Data.Wpf
{
    public class MetronomeDimensions
    {
        public Thickness Margin { get; }
        public double Width { get; }
        public double Height { get; }

        public MetronomeDimensions(Thickness margin, double width, double height)
        {
            Margin = margin;
            Width = width;
            Height = height;
        }
    }
}
