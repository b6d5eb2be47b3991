/*
 * Range kinds; each member carries a Description attribute with its name as text.
 */
using System.ComponentModel;

namespace Galroza.Data.Services
{
    public enum RangeType
    {
        [Description("Automatic")]
        Automatic,
        [Description("Static")]
        Static
    }
}
