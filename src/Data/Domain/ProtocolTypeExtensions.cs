/*
 * Maps each ProtocolType to its display label. The four named types get fixed text, and any other
 * value, such as an undefined cast integer, throws ArgumentOutOfRangeException.
 */
namespace Galroza.Data.Domain
{
    public static class ProtocolTypeExtensions
    {
        public static string ToLabel(this ProtocolType type)
        {
            switch (type)
            {
                case ProtocolType.Inroad: return "Inroad";
                case ProtocolType.Countdown: return "Countdown";
                case ProtocolType.TimeTrial: return "Time Trial";
                case ProtocolType.Reps: return "Reps";
                default: throw new System.ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
