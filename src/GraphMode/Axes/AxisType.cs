namespace Galroza.GraphMode.Axes
{
    /// <summary>
    /// Enumeration of the axes to be graphed.
    /// </summary>
    public enum AxisType
    {
        /// <summary>
        /// An axis is given one of these through IAxis.Type; only two exist.
        /// </summary>
        X,
        Y
    }
}
