/*
 * Which hardware format a source uses; NotSpecified is the zero default.
 */
namespace Galroza.Services.ForceCell
{
    public enum HardwareFormat
    {
        NotSpecified,
        Scx11,
        Laurel,
        Level3
    }
}
