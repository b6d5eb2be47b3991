/*
 * Tests DataLoader paging through an in-memory pager, and the notes screen view model that asks
 * the loader for more pages. ListPager records every page number it is asked for, so the tests can
 * check which pages were fetched and in what order. NewestFirst builds sets dated one day apart
 * going back from a fixed day. The first test shows the notes screen calling LoadMore until it
 * holds enough sets with notes. The second shows LoadMore reporting false at the last page and not
 * fetching again, and the loader's filter dropping rejected sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Screens.Notes;
using Galroza.Util.Wpf;
using Xunit;

namespace Galroza.Tests.Foundation
{
    public class DataLoaderTests
    {
        /// <summary>
        /// Pages are zero-based: page n holds items n*pageSize up to n*pageSize+pageSize-1.
        /// </summary>
        private sealed class ListPager : IDataPager<ExerciseSet, int>
        {
            private readonly List<ExerciseSet> _sets;

            public ListPager(List<ExerciseSet> sets) => _sets = sets;

            public List<int> FetchedPages { get; } = new List<int>();

            /// <summary>
            /// Rounds up so a partial last page counts: 12 sets at size 5 give ceil(2.4) = 3 pages.
            /// </summary>
            public int NumPages(int pageSize) => (int)Math.Ceiling(_sets.Count / (double)pageSize);

            public IEnumerable<ExerciseSet> FetchPage(int pageNum, int pageSize)
            {
                FetchedPages.Add(pageNum);
                // ToList returns a snapshot of the page at fetch time.
                return _sets.Skip(pageNum * pageSize).Take(pageSize).ToList();
            }

            public int TotalItems() => _sets.Count;
        }

        private static List<ExerciseSet> NewestFirst(int count, Func<int, string> notes)
        {
            // A fixed day keeps dates reproducible. Set i is i days earlier, so index 0 is the
            // newest and Id is index + 1.
            var today = new DateTime(2024, 5, 20);
            return Enumerable.Range(0, count)
                .Select(i => new ExerciseSet { Id = i + 1, ExerciseDate = today.AddDays(-i), Notes = notes(i) })
                .ToList();
        }

        [Fact]
        public async Task TheNotesScreenLoadsPagesUntilItHasEnoughSetsWithNotes()
        {
            // Every third set has notes; 7 sets with notes are needed before the list scrolls.
            var pager = new ListPager(NewestFirst(40, i => i % 3 == 0 ? $"note {i}" : null));
            var loader = new DataLoader<ExerciseSet>(pager, 5);
            var notes = new NotesScreenViewModel(loader.Items, null, loader.LoadMore);

            await notes.LoadEnoughSets();

            Assert.Equal(7, notes.SetsContainingNotes.Count);
            // Notes are on indices 0, 3, 6 and so on. After three pages (indices 0–14) there are 5
            // noted sets, which is short of 7. The fourth page (up to index 19) adds 15 and 18,
            // giving 7, so loading stops at 20 sets.
            Assert.Equal(new[] { 0, 1, 2, 3 }, pager.FetchedPages);
            Assert.Equal(20, loader.Items.Count);
        }

        [Fact]
        public async Task LoadingStopsAtTheLastPageAndSkipsWhatTheFilterRejects()
        {
            var sets = NewestFirst(12, _ => "note");
            var current = sets[2];
            var pager = new ListPager(sets);
            // Keeps only sets strictly older than sets[2], which means indices 3 through 11.
            var loader = new DataLoader<ExerciseSet>(pager, 5, s => s.ExerciseDate < current.ExerciseDate);

            Assert.True(await loader.LoadMore());
            Assert.True(await loader.LoadMore());
            // The third call fetches page 2, the last of ceil(12/5) = 3 pages, and already reports
            // false. The fourth call fetches nothing, as FetchedPages shows.
            Assert.False(await loader.LoadMore());
            Assert.False(await loader.LoadMore());

            Assert.Equal(new[] { 0, 1, 2 }, pager.FetchedPages);
            // Page 0 holds indices 0–4, and only 3 and 4 pass the filter, so the loaded items are
            // indices 3–11 in order.
            Assert.Equal(sets.Skip(3).Select(s => s.Id), loader.Items.Select(s => s.Id));
        }
    }
}
