/*
 * Builds the exercise page for each machine type through ExerciseSelectionService, given only a
 * MachineType in MachineOptions, and checks what each machine gets.
 */
using System.Linq;
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Services;
using Galroza.Util.Exceptions;
using Xunit;

namespace Galroza.Tests.Data
{
    public class ExerciseSelectionTests
    {
        private static ExerciseSelectionList Prepare(MachineType type) =>
            new ExerciseSelectionService(new MachineOptions { MachineType = type }).PrepareExercisePageData();

        [Fact]
        public void EachMachineGetsItsOwnExercisesAndUnknownMachinesAreRefused()
        {
            // Omni's groups are flattened. Each exercise in them must have an Omni machine
            // configuration and appear only once across all groups.
            var omni = Prepare(MachineType.Omni).Groups.SelectMany(g => g.Exercises).ToList();
            Assert.Contains(ExerciseType.BeltSquat, omni);
            Assert.All(omni, e => Assert.NotNull(ExerciseConfiguration.Get(e, MachineType.Omni).MachineConfiguration));
            Assert.Equal(omni.Count, omni.Distinct().Count());

            Assert.Contains(ExerciseType.LegPress, Assert.Single(Prepare(MachineType.Horizontal).Groups).Exercises);
            Assert.Contains(ExerciseType.PullDownOnVertical, Assert.Single(Prepare(MachineType.Vertical).Groups).Exercises);
            Assert.Contains(ExerciseType.TorsoFlexionOnCore, Assert.Single(Prepare(MachineType.Core).Groups).Exercises);

            // An Unknown machine type gets no exercise page and throws.
            Assert.Throws<ShouldNeverHappenException>(() => Prepare(MachineType.Unknown));
        }
    }
}
