/*
 * Cross-arms positions, internal to this assembly; NotUsed is the zero value.
 */
namespace Galroza.Data.Domain
{
    internal enum CrossArmsPosition
    {
        NotUsed, Lower, Horizontal, Upper
    }
}
