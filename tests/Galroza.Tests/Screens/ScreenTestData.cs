using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Model;

namespace Galroza.Tests.Screens
{
    /// <summary>
    /// The cloud's answers for a screen that shows location names and set statistics: none set up.
    /// </summary>
    internal sealed class NoCloudData : IRetrieveLocationData, IRetrieveUserData
    {
        public UserExerciseSetsStats Stats { get; } = new UserExerciseSetsStats();

        public ValueTask<LocationData> RetrieveLocationDataForId(int locationId) => new ValueTask<LocationData>((LocationData)null);

        public ValueTask<UserExerciseSetsStats> RetrieveExerciseSetsStats(User user) => new ValueTask<UserExerciseSetsStats>(Stats);
    }

    internal static class Wait
    {
        /// <summary>
        /// Waits for work a view model started on its own (async void) to show its result.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            // Polls every 20 ms for up to 20 seconds. Past the deadline it throws rather than
            // returning, so a stuck view model fails the test instead of hanging it.
            var deadline = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("The view model's work did not finish.");
                }
                Thread.Sleep(20);
            }
        }
    }
}
