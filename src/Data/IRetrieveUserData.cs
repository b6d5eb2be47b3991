/*
 * Asynchronously returns exercise set statistics for the given user, as a ValueTask.
 */
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Model;

namespace Galroza.Data
{
    public interface IRetrieveUserData
    {
        ValueTask<UserExerciseSetsStats> RetrieveExerciseSetsStats(User user);
    }
}
