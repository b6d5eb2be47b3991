namespace Galroza.UI
{
    /// <summary>
    ///     A list item with its place in an alternating (striped) list.
    /// </summary>
    public class AlternatingItem<T>
    {
        public AlternatingItem(T item, int alternation)
        {
            Item = item;
            Alternation = alternation;
        }

        public T Item { get; }

        /// <summary>
        /// Where the item falls in the stripes, as given by the caller.
        /// </summary>
        public int Alternation { get; }
    }
}
