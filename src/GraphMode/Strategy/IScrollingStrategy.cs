using System;

namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Interface for scrolling strategy
    /// </summary>
    public interface IScrollingStrategy
    {
        /// <summary>
        /// Attaches to a graph separately, since this interface does not extend ISetParentGraph.
        /// </summary>
        void SetGraph(Graph graph);

        /// <summary>
        /// Determines where in the time span to scroll to
        /// </summary>
        TimeSpan GetScrollFocusPoint();
    }
}
