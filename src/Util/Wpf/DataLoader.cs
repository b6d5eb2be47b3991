using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;

namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     Loads the items of a pager page by page into <see cref="Items" />, for lists that show more as the user scrolls.
    /// </summary>
    public class DataLoader<T> where T : PersistentObject<int>
    {
        private readonly IDataPager<T, int> _pager;
        private readonly int _pageSize;
        private readonly Func<T, bool> _filter;
        private int _nextPage;
        private bool _hasMore = true;

        public DataLoader(IDataPager<T, int> pager, int pageSize, Func<T, bool> filter = null)
        {
            _pager = pager;
            _pageSize = pageSize;
            // Without a filter every item is let through.
            _filter = filter ?? (_ => true);
        }

        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        /// <summary>
        ///     Adds the next page's items (those the filter lets through) to <see cref="Items" />.
        /// </summary>
        /// <returns>Whether there may be more pages to load.</returns>
        public Task<bool> LoadMore()
        {
            if (!_hasMore)
            {
                return Task.FromResult(false);
            }

            // Fetched synchronously, starting at page 0; the returned task has always already
            // completed.
            var page = _pager.FetchPage(_nextPage, _pageSize).ToList();
            _nextPage++;
            // The filter applies after fetching, so a page may add fewer than pageSize items, even
            // none, while more pages remain.
            foreach (var item in page.Where(_filter))
            {
                Items.Add(item);
            }

            // A short page marks the end. A full last page leads to one more fetch, which comes
            // back empty and stops loading.
            _hasMore = page.Count == _pageSize;
            return Task.FromResult(_hasMore);
        }
    }
}
