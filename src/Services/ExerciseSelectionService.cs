/*
 * Chooses the exercise list for the selection page from the configured machine type. Omni,
 * Horizontal, Vertical and Core each map to their own list builder, with Horizontal using the
 * Alpha list. Any other value throws ShouldNeverHappenException, and the exception message
 * includes that value.
 */
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util.Exceptions;

namespace Galroza.Services
{
    public partial class ExerciseSelectionService
    {
        private readonly MachineOptions _machineOptions;

        public ExerciseSelectionService(MachineOptions machineOptions)
        {
            _machineOptions = machineOptions;
        }

        public ExerciseSelectionList PrepareExercisePageData()
        {
            switch (_machineOptions.MachineType)
            {
                case MachineType.Omni:
                    return OmniExerciseList();
                case MachineType.Horizontal:
                    return AlphaExerciseList();
                case MachineType.Vertical:
                    return VerticalExerciseList();
                case MachineType.Core:
                    return CoreExerciseList();
                default:
                    throw new ShouldNeverHappenException($"Cannot Prepare Exercise Page Data for Unknown Machine Type: {_machineOptions.MachineType}");
            }
        }
    }
}
