/*
 * Pages through persistent entities: the page count for a page size, one page of items, and the
 * total item count.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;

namespace Galroza.Data
{
    public interface IDataPager<TEntity, TId> where TEntity : PersistentObject<TId>
    {
        int NumPages(int pageSize);

        IEnumerable<TEntity> FetchPage(int pageNum, int pageSize);

        int TotalItems();
    }
}
