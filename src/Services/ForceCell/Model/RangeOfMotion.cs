/*
 * Pairs a start position with an end position, both fixed at construction because neither property
 * has a setter.
 */
namespace Galroza.Services.ForceCell.Model
{
    public class RangeOfMotion
    {
        public RangeOfMotion(decimal startPosition, decimal endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public decimal StartPosition { get; }

        public decimal EndPosition { get; }
    }
}
