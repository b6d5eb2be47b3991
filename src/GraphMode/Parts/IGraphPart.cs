namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// Interface for parts of the graph that must respond to axis changes
    /// </summary>
    public interface IGraphPart : ISetParentGraph
    {
        /// <summary>
        /// Updates the horizontal axis
        /// </summary>
        void UpdateHorizontal();

        /// <summary>
        /// Updates the vertical axis
        /// </summary>
        void UpdateVertical();
    }
}
