// Stands in for the Windows API Code Pack's DirectX library (Microsoft.WindowsAPICodePack.DirectX.Direct2D1): the Point2F value.

using System;

namespace Microsoft.WindowsAPICodePack.DirectX.Direct2D1
{
    public struct Point2F : IEquatable<Point2F>
    {
        public Point2F(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public bool Equals(Point2F other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2F other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }

        public static bool operator ==(Point2F left, Point2F right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Point2F left, Point2F right)
        {
            return !left.Equals(right);
        }
    }
}
