/*
 * Defines the fixed exercise menus for four machine kinds, as part of ExerciseSelectionService.
 * One menu sorts its exercises into upper-body and lower-body groups; the other three are flat
 * lists. Each call builds a new list, keeping the exercise types in the order written here.
 */
using Galroza.Data.Domain;

namespace Galroza.Services
{
    public partial class ExerciseSelectionService
    {
        /// <summary>
        /// Twelve upper-body exercises and five lower-body exercises, in two named groups.
        /// </summary>
        private static ExerciseSelectionList OmniExerciseList()
        {
            return ExerciseSelectionList.Grouped(
                new ExerciseGroup(new[]
                {
                    ExerciseType.Row,
                    ExerciseType.PullDown,
                    ExerciseType.OverheadPress,
                    ExerciseType.FlatPress,
                    ExerciseType.InclinePress,
                    ExerciseType.DeclinePress,
                    ExerciseType.PecFly,
                    ExerciseType.PullOver,
                    ExerciseType.HighPull,
                    ExerciseType.Shrugs,
                    ExerciseType.BicepCurl,
                    ExerciseType.TricepExtension,
                }, "Upper Body"),
                new ExerciseGroup(new[]
                {
                    ExerciseType.BeltSquat,
                    ExerciseType.DeadLift,
                    ExerciseType.RDL,
                    ExerciseType.HamstringCurl,
                    ExerciseType.CalfRaise,
                }, "Lower Body"));
        }

        /// <summary>
        /// Six exercises with no grouping; Row and CalfRaise are the same types that the grouped
        /// list uses.
        /// </summary>
        private static ExerciseSelectionList AlphaExerciseList()
        {
            return ExerciseSelectionList.Ungrouped(
                ExerciseType.LegPress,
                ExerciseType.ChestPress,
                ExerciseType.Row,
                ExerciseType.CalfRaise,
                ExerciseType.TorsoFlexion,
                ExerciseType.TorsoExtension);
        }

        /// <summary>
        /// Four exercises, each the OnVertical variant of its type rather than the plain type.
        /// </summary>
        private static ExerciseSelectionList VerticalExerciseList()
        {
            return ExerciseSelectionList.Ungrouped(
                ExerciseType.PullDownOnVertical,
                ExerciseType.OverheadPressOnVertical,
                ExerciseType.DeadLiftOnVertical,
                ExerciseType.ShrugsOnVertical);
        }

        /// <summary>
        /// Two torso exercises, both OnCore variants.
        /// </summary>
        private static ExerciseSelectionList CoreExerciseList()
        {
            return ExerciseSelectionList.Ungrouped(
                ExerciseType.TorsoFlexionOnCore,
                ExerciseType.TorsoExtensionOnCore);
        }
    }
}
