/*
 * Measurement systems a machine uses; the default value is Unknown.
 */
namespace Galroza.Model
{
    public enum MachineUnit
    {
        Unknown,
        Imperial,
        Metric,
        NewV1
    }
}
