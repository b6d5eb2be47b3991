/*
 * Pulley and attachment choices, internal to this assembly; Platform is the zero value.
 */
namespace Galroza.Data.Domain
{
    internal enum Pulley
    {
        Platform, PlatformWithRowingAttachment, Chest, Tower,
        UpperArmsGreenLongRopeAndLightBlueStrap, LargeUpwardPulley, RoundPulleyAboveHip, LowerPulleyWithRopeAndNormalStrap
    }
}
