namespace Galroza.Data.Domain
{
    public enum ProtocolType
    {
        Inroad,
        Countdown,
        TimeTrial,
        Reps,
    }
}
