/*
 * Protocol kinds; Inroad is the zero value, so it is the default for an unset field.
 */
namespace Galroza.Data.Domain
{
    public enum ProtocolType
    {
        Inroad,
        Countdown,
        TimeTrial,
        Reps,
        Time,
        None,
        Manual,
        EnduranceRF,
        PoundsOnDisplay,
        Static,
    }
}
