/*
 * The location, machine and exercise keys that range-of-motion lookups read from an object.
 */
namespace Galroza.Data.Domain
{
    public interface IWorksWithRangeOfMotion2
    {
        int LocationId { get; }
        string MachineGuid { get; }
        ExerciseType Exercise { get;  }
    }
}
