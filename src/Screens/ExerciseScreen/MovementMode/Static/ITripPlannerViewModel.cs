/*
 * Exposes a trip planner's values, typed by TData.
 */
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Screens.ExerciseScreen.Protocol;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Static {
    public interface ITripPlannerViewModel<TData> {
        TData Values { get; }
    }
}
