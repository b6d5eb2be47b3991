namespace Galroza.Model
{
    /// <summary>
    ///     The type with a single value, for results that carry no data.
    /// </summary>
    public readonly struct Unit
    {
    }
}
