/*
 * Sizes the graph after the exercise so that it reaches the X position of the latest important
 * time, or fills the usable width when that is wider or there are no times.
 */
using System;
using System.Linq;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Width after the exercise: the whole set, and never less than the visible area
    /// </summary>
    public class PostExerciseWidthStrategy : IWidthStrategy
    {
        private Graph _graph;

        public void SetGraph(Graph graph)
        {
            _graph = graph;
        }

        public bool IsReady()
        {
            // Unlike the during-exercise check, this one does not need a column count.
            return _graph != null && _graph.IsLoaded && _graph.XAxis != null && _graph.XAxis.VisibleSpan > TimeSpan.Zero;
        }

        public double DetermineWidth()
        {
            double usableWidth = _graph.GetUsableWidth();
            var endTimes = _graph.XAxis.ImportantValues;
            if (endTimes == null || !endTimes.Any())
            {
                return usableWidth;
            }

            // E.g. with a usable width of 800, a last value at X 1200 gives 1200, and one at X 500
            // gives 800.
            return Math.Max(usableWidth, _graph.ValueToX(endTimes.Max()));
        }
    }
}
