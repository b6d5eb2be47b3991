/*
 * Decides whether a comparison dialog should appear for a given set.
 */
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.MovementMode {
    public interface IUnderstandsComparisons {
        bool ShouldShowComparisonDialog(ExerciseSet set);
    }
}
