/*
 * Builds a movement mode from a rep scheme name and a parent view model.
 */
namespace Galroza.Screens.ExerciseScreen.MovementMode {
    internal delegate IMovementMode MovementModeBuilder(string repSchemeName, IMovementModeCompatible parentViewModel);
}
