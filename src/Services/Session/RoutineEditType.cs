/*
 * Whether the routine being edited is a new one or an existing one.
 */
namespace Galroza.Services.Session
{
    public enum RoutineEditType
    {
        NewRoutine,
        EditRoutine
    }
}
