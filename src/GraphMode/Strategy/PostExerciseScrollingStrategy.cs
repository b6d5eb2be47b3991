namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Scrolling after the exercise: keeps the end of the set (the highest important value of the X axis) in view
    /// </summary>
    public class PostExerciseScrollingStrategy : DuringExerciseScrollingStrategy
    {
    }
}
