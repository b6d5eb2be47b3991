namespace Galroza.Model
{
    /// <summary>
    ///     Ordered oldest first: the data code compares revisions with &lt; (e.g. sets older than <see cref="AlphaWithRfid" />
    ///     were recorded with beta hardware).
    /// </summary>
    public enum HardwareRevision
    {
        Unknown,
        V2,
        V3,
        AlphaWithRfid,
        Revision3,
        Progressive,
        Laurel,
        Level3,
        Scx11,
        /// <summary>
        /// Last in order, so a &lt; comparison treats NotApplicable as newer than every real
        /// revision.
        /// </summary>
        NotApplicable
    }
}
