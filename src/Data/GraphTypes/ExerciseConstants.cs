/*
 * Exposes one float constant, WorkScale, for use elsewhere in the program.
 */
namespace Galroza.Data.GraphTypes
{
    public static class ExerciseConstants
    {
        public const float WorkScale = 10;
    }
}
