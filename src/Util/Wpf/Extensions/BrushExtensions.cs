using System.Windows.Media;

namespace Galroza.Util.Wpf.Extensions
{
    /// <summary>
    /// Gradient, image and other non-solid brushes have no single colour, so they fall back to
    /// black.
    /// </summary>
    public static class BrushExtensions
    {
        /// <summary>
        ///     The colour of a solid brush; black for any other brush.
        /// </summary>
        public static Color ColorOrBlack(this Brush brush) => brush is SolidColorBrush solid ? solid.Color : Colors.Black;
    }
}
