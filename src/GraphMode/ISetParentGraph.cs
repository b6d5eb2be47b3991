namespace Galroza.GraphMode
{
    /// <summary>
    /// Interface for subelements of graph that need a way to set their parent graph
    /// </summary>
    public interface ISetParentGraph
    {
        /// <summary>
        /// Gives a subelement a reference to the Graph containing it.
        /// </summary>
        void SetParentGraph(Graph parentGraph);
    }
}
