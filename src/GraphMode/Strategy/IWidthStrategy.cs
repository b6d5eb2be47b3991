namespace Galroza.GraphMode.Strategy
{
    /// <summary>
    /// Interface for the width strategy
    /// </summary>
    public interface IWidthStrategy
    {
        /// <summary>
        /// Determines the desired width for the current span
        /// </summary>
        double DetermineWidth();

        bool IsReady();

        /// <summary>
        /// Attached separately like IScrollingStrategy; this interface does not extend
        /// ISetParentGraph.
        /// </summary>
        void SetGraph(Graph graph);
    }
}
