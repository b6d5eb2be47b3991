namespace Galroza.Controls
{
    /// <summary>
    /// Which value of a PipAdjustableProperty its binding reads
    /// </summary>
    public enum BindableBit
    {
        None,
        IntValue,
        DoubleValue,
        ObjectValue,
        /// <summary>
        /// BitTwo is an alias that shares DoubleValue's underlying value, 2.
        /// </summary>
        BitTwo = DoubleValue
    }
}
