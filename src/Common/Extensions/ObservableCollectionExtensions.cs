using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Galroza.Common.Extensions
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Searches a sorted collection like List&lt;T&gt;.BinarySearch: the index of the item, or, when it is not there,
        /// the bitwise complement of the index of the first larger item (or of Count).
        /// </summary>
        public static int BinarySearch<T>(this ObservableCollection<T> collection, T item, IComparer<T> comparer)
        {
            // An empty collection gives high = -1, so the loop is skipped and the result is ~0,
            // which is -1.
            int low = 0;
            int high = collection.Count - 1;

            while (low <= high)
            {
                // Written as low + (high - low) / 2 so the sum of two large indices cannot
                // overflow int.
                int middle = low + (high - low) / 2;
                int comparison = comparer.Compare(collection[middle], item);
                if (comparison == 0)
                {
                    return middle;
                }

                if (comparison < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            // low is the insertion point. Inserting at index 3 returns ~3, which is -4, so a miss
            // is always negative.
            return ~low;
        }
    }
}
