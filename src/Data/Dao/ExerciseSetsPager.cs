/*
 * Pages exercise sets the way the base pager does, then hands each fetched page to the DAO's
 * EnsureMaxes before returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Domain;

namespace Galroza.Data.Dao
{

    /// <summary>
    ///     Specialization of <see cref="DataPager{TDao,TEntity,TId}" /> to handle pagination with <see cref="ExerciseSet" />
    ///     instances.
    /// </summary>
    public sealed class ExerciseSetsPager : DataPager<ExerciseSetDao, ExerciseSet, int>
    {
        public ExerciseSetsPager(IDaoFactory factory, Func<ExerciseSetDao, IQueryable<ExerciseSet>> funcToWrap) : base(factory, funcToWrap)
        {
        }

        public override IEnumerable<ExerciseSet> FetchPage(int pageNum, int pageSize)
        {
            var dao = Factory.Get<ExerciseSetDao>();
            return dao.RunInTransaction(() =>
                {
                    // For example, page 2 with a page size of 10 skips 20 rows; Math.Max turns a
                    // negative offset into zero.
                    var entities = FuncToWrap(dao)
                        .Skip(Math.Max(pageNum * pageSize, 0)).Take(pageSize).ToList();
                    // Runs inside the same transaction as the page query, on the same DAO and
                    // session.
                    dao.EnsureMaxes(entities);
                    return entities;
                }
            );
        }
    }
}
