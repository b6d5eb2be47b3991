using System;
using System.Linq;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Scrolling after the exercise: keeps the end of the set (the highest important value of the X axis) in view
    /// </summary>
    public class PostExerciseScrollingStrategy : IScrollingStrategy
    {
        private Graph _graph;

        public void SetGraph(Graph graph)
        {
            _graph = graph;
        }

        public TimeSpan GetScrollFocusPoint()
        {
            var endTimes = _graph?.XAxis?.ImportantValues;
            return endTimes != null && endTimes.Any() ? endTimes.Max() : TimeSpan.Zero;
        }
    }
}
