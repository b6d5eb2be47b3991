using System;
using System.Linq;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Scrolling during the exercise: follows the latest reading (the highest important value of the X axis)
    /// </summary>
    public class DuringExerciseScrollingStrategy : IScrollingStrategy
    {
        private Graph _graph;

        public void SetGraph(Graph graph)
        {
            _graph = graph;
        }

        /// <summary>
        /// Focuses on the latest important X value. Returns zero when there is no graph, no axis or
        /// no values.
        /// </summary>
        public TimeSpan GetScrollFocusPoint()
        {
            var latestTimes = _graph?.XAxis?.ImportantValues;
            return latestTimes != null && latestTimes.Any() ? latestTimes.Max() : TimeSpan.Zero;
        }
    }
}
