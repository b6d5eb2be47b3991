namespace Galroza.Model
{
    /// <summary>
    ///     A user's exercise-set statistics as the cloud service reports them (api/users/{userId}/exercise_sets/stats).
    /// </summary>
    public class UserExerciseSetsStats
    {
    }
}
