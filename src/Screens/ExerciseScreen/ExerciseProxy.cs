/*
 * Closes the generic binding proxy over ExerciseViewModel so markup can reference it.
 */
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Util.Wpf;

namespace Galroza.Screens.ExerciseScreen
{
    public class ExerciseProxy : BindingProxy<ExerciseViewModel>
    {
    }
}
