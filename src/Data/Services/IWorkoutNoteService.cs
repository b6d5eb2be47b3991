/*
 * Gets today's workout note and saves notes asynchronously.
 */
using Galroza.Data.Domain;
using System.Threading.Tasks;

namespace Galroza.Data.Services
{
    public interface IWorkoutNoteService
    {
        WorkoutNote GetTodaysNote();

        Task SaveNote(WorkoutNote note);
    }
}
