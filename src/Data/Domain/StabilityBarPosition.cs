/*
 * Stability bar states; PutAway is the zero value and NotUsed is last.
 */
namespace Galroza.Data.Domain
{
    internal enum StabilityBarPosition
    {
        PutAway, Engaged, NotUsed
    }
}
