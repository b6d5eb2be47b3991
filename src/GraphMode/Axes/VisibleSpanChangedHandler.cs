namespace Galroza.GraphMode.Axes
{
    /// <summary>
    /// Defines what event handlers must look like when they handle Axis changes
    /// </summary>
    public delegate void VisibleSpanChangedHandler<TValue, TSpan>(IAxis<TValue, TSpan> axis, TSpan oldValue, TSpan newValue);
}
