/*
 * Converts a WPF point to a Direct2D Point2F, narrowing both coordinates from double to float.
 */
using System.Windows;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;

namespace Galroza.Direct2d.Extensions
{
    public static class PointExtensions
    {
        public static Point2F ToPoint2F(this Point point)
        {
            return new Point2F((float)point.X, (float)point.Y);
        }
    }
}
