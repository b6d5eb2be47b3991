/*
 * Seat bottom positions, numbered from zero in declaration order; NotUsed is last.
 */
namespace Galroza.Data.Domain
{
    internal enum SeatBottomPosition
    {
        FoldedDown, Flat, AngledUp, FlatOrAngledUp, NotUsed
    }
}
