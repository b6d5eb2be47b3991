using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Domain;

namespace Galroza.Data.Dao
{
    /// <summary>
    ///     Generic pager implementation that handles pagination the dumb way, by issuing limit/offset queries and also counting
    ///     all the rows.
    ///     Can be subclassed to add additional filtering operations based on custom properties.
    /// </summary>
    public class DataPager<TDao, TEntity, TId> : IDataPager<TEntity, TId>
        where TDao : AbstractNHibernateDao<TEntity, TId>, new()
        where TEntity : PersistentObject<TId>
    {
        protected readonly Func<TDao, IQueryable<TEntity>> FuncToWrap;
        protected readonly IDaoFactory Factory;

        protected DataPager(IDaoFactory factory, Func<TDao, IQueryable<TEntity>> funcToWrap)
        {
            Factory = factory;
            FuncToWrap = funcToWrap;
        }

        /// <summary>
        /// Rounds up, for example 25 items at a page size of 10 gives 2.5 and so 3 pages. No items
        /// gives 0 pages.
        /// </summary>
        public int NumPages(int pageSize) => (int) Math.Ceiling(TotalItems() / (double) pageSize);

        /// <summary>
        /// pageNum is zero-based: page 2 with a size of 10 skips 20 rows. A negative product is
        /// clamped to skip nothing.
        /// </summary>
        public virtual IEnumerable<TEntity> FetchPage(int pageNum, int pageSize)
        {
            // Each call uses its own DAO and transaction, so TotalItems and FetchPage can disagree
            // if rows change between calls.
            var dao = Factory.Get<TDao>();
            return dao.RunInTransaction(() => FuncToWrap(dao)
                .Skip(Math.Max(pageNum * pageSize, 0))
                .Take(pageSize).ToList());
        }

        public int TotalItems()
        {
            var dao = Factory.Get<TDao>();
            return dao.RunInTransaction(() => FuncToWrap(dao).Count());
        }
    }
}
