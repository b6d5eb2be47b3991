using System;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Scrolling before the exercise: nothing has been recorded yet, so the graph stays at its start
    /// </summary>
    public class PreExerciseScrollingStrategy : IScrollingStrategy
    {
        /// <summary>
        /// Nothing is tracked before the exercise, so the graph is ignored.
        /// </summary>
        public void SetGraph(Graph graph)
        {
        }

        /// <summary>
        /// Always scrolls to the start of the axis.
        /// </summary>
        public TimeSpan GetScrollFocusPoint()
        {
            return TimeSpan.Zero;
        }
    }
}
