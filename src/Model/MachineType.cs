/*
 * Kinds of exercise machine. Because None is the first member, it is the default value, and its
 * member names become both display names and cloud slugs.
 */
namespace Galroza.Model
{
    public enum MachineType
    {
        None,
        Unknown,
        Alpha,
        Omni,
        Avanti,
        Sigma,
        Horizontal,
        Vertical,
        Core,
        DualInroadLowerStart,
        DualInroadUpperStart,
        DualTowerUpperStart,
        Inroad3,
        Stretch,
        Lever,
        KAT1,
        KAT2,
        Trunk,
        ArmPush,
        ArmPull,
        AirLegs,
        ResistedKneeFlexExt
    }
}
