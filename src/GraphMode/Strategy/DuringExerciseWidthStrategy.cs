using System;
using System.Linq;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Width during the exercise: everything recorded so far, plus the columns to the right of the current time column,
    /// so that the graph can scroll the latest reading to the current time column
    /// </summary>
    public class DuringExerciseWidthStrategy : IWidthStrategy
    {
        private Graph _graph;

        public void SetGraph(Graph graph)
        {
            _graph = graph;
        }

        public bool IsReady()
        {
            // NumColumns must be positive because DetermineWidth divides by it.
            return _graph != null && _graph.IsLoaded && _graph.XAxis != null &&
                   _graph.XAxis.VisibleSpan > TimeSpan.Zero && _graph.XAxis.NumColumns > 0;
        }

        public double DetermineWidth()
        {
            double usableWidth = _graph.GetUsableWidth();
            var latestTimes = _graph.XAxis.ImportantValues;
            if (latestTimes == null || !latestTimes.Any())
            {
                return usableWidth;
            }

            // This is the pixel X of the current time column within the visible area.
            double currentTimeX = usableWidth * _graph.XAxis.CurrentTimeColumn / _graph.XAxis.NumColumns;
            // Example: usable 1000 px, 10 columns, current column 7 gives currentTimeX 700. A
            // latest reading at x 1500 then gives 1500 + 1000 − 700 = 1800, so the reading can sit
            // at the current time column.
            return Math.Max(usableWidth, _graph.ValueToX(latestTimes.Max()) + usableWidth - currentTimeX);
        }
    }
}
