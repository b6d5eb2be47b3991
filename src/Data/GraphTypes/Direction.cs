/*
 * Labels which way a movement is heading; Unknown shares NotSetYet's underlying value.
 */
using JetBrains.Annotations;

namespace Galroza.Data.GraphTypes
{
    public enum Direction
    {
        NotSetYet,
        Concentric,
        Eccentric,
        Static,
        Bidirectional,
        Unknown = NotSetYet
    }
}
