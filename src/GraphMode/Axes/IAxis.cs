using System.Collections.ObjectModel;

namespace Galroza.GraphMode.Axes
{
    /// <summary>
    /// Interface for axis implementations
    /// </summary>
    /// <typeparam name="TValue">Value type for this axis</typeparam>
    /// <typeparam name="TSpan">Span type for this axis</typeparam>
    public interface IAxis<TValue, TSpan> : ISetParentGraph
    {
        /// <summary>
        /// Converts mouse coordinate to an axis value
        /// </summary>
        /// <param name="coordinate">Actual coordinate on screen</param>
        /// <param name="span">Visible span</param>
        /// <returns>Value represented on axis by coordinate</returns>
        TValue CoordinateToValue(double coordinate, TSpan span);

        /// <summary>
        /// Converts axis value to screen coordinates
        /// </summary>
        /// <param name="value">real value in axis coordinates</param>
        /// <param name="visibleSpan">Visible span</param>
        /// <returns>Screen coordinates</returns>
        double ValueToCoordinate(TValue value, TSpan visibleSpan);

        /// <summary>
        /// X Value on the screen that represents the minimum for this axis
        /// </summary>
        TValue StartingValue { get; set; }

        /// <summary>
        /// Current span that is filling 100% of the space between minimum X coordinate and maximum
        /// </summary>
        TSpan VisibleSpan { get; set; }

        /// <summary>
        /// Important values for this axis
        /// </summary>
        ObservableCollection<TValue> ImportantValues { get; set; }

        /// <summary>
        /// Write-only, so the orientation cannot be read back through this interface.
        /// </summary>
        AxisType Type { set; } //One of X or Y

        /// <summary>
        /// Read-only screen length; VisibleSpan is stretched across this whole length when
        /// converting values.
        /// </summary>
        double VisibleCoordinateLength { get; } //Screen width/height available

        /// <summary>
        /// Handlers get the axis plus the span before and after the change, for comparison.
        /// </summary>
        event VisibleSpanChangedHandler<TValue, TSpan> VisibleSpanChanged;

        string Label { get; set; }

        /// <summary>
        /// Kept apart from Label, so text can stay set while hidden.
        /// </summary>
        bool ShowLabel { get; set; }
    }
}
