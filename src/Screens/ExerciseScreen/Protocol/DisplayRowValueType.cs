/*
 * Kinds of value a display table row can hold.
 */
namespace Galroza.Screens.ExerciseScreen.Protocol {
    public enum DisplayRowValueType {
        String,
        Double,
        Int,
        TimeSpan
    }
}
