/*
 * Tests NotesScreenViewModel and SaveWithRefreshedData against InMemoryExerciseSets and a Prism
 * EventAggregator. The view model takes the sets, a location lookup and a load-more callback that
 * returns whether more sets remain. SaveNotesCommand edits the selected set, and
 * GetChangedNoteSets lists the sets awaiting a save. Saving a changed stored set is expected to
 * read the stored copy back, keep the edited note, keep or replace the comparison as asked, save,
 * and publish ReadyToPerformSyncCycle. A new set skips the read-back.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Screens.Notes;
using Galroza.Utils.Exercise;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class NotesTests
    {
        private class OneLocation : IRetrieveLocationData
        {
            /// <summary>
            /// Returns the same fixed location for any Id, carrying the requested Id.
            /// </summary>
            public ValueTask<LocationData> RetrieveLocationDataForId(int locationId) =>
                new ValueTask<LocationData>(new LocationData { Id = locationId, Name = "North Gym", City = "Tulsa", State = "OK" });
        }

        private static ExerciseSet StoredSet(int id, string notes, DateTime lastUpdate)
        {
            // ExerciseDate is given the same time as LastUpdate.
            return new ExerciseSet { Id = id, Notes = notes, LastUpdate = lastUpdate, ExerciseDate = lastUpdate };
        }

        [Fact]
        public async Task AnEditedNoteIsSavedOverTheStoredCopyAndASyncIsAsked()
        {
            var stored = StoredSet(7, "old note", new DateTime(2024, 1, 2));
            var sets = new InMemoryExerciseSets();
            await sets.SaveExerciseSet(stored);
            // Clearing Saved leaves the stored entry in place, so Saved afterwards shows only
            // saves made by the code under test.
            sets.Saved.Clear();
            var events = new EventAggregator();
            var syncs = 0;
            // Counts sync requests published on the aggregator.
            events.GetEvent<ReadyToPerformSyncCycle>().Subscribe(() => syncs++);
            var notes = new NotesScreenViewModel(new[] { stored }, new OneLocation(), () => Task.FromResult(false));

            notes.SelectedSet = stored;
            notes.SaveNotesCommand.Execute("felt strong today");
            foreach (var changed in notes.GetChangedNoteSets())
            {
                // Passing false keeps the stored comparison; this set's comparison is unchanged
                // anyway.
                await changed.SaveWithRefreshedData(false, events, sets);
            }

            Assert.Equal(new[] { stored }, sets.Saved);
            // RefreshSet copies the old note and old time back into the set. These asserts show
            // SaveWithRefreshedData keeps the edited note and a newer LastUpdate across that
            // read-back.
            Assert.Equal("felt strong today", stored.Notes);
            Assert.True(stored.LastUpdate > new DateTime(2024, 1, 2));
            Assert.Equal(1, sets.Refreshes);
            Assert.Equal(1, syncs);
            Assert.Equal(new[] { stored }, notes.SetsContainingNotes);
        }

        [Fact]
        public async Task TheComparisonOfTheSetIsKeptOnlyWhenAsked()
        {
            var olderComparison = new ExerciseSet { Id = 1, CloudId = "older" };
            var newComparison = new ExerciseSet { Id = 2, CloudId = "newer" };
            var sets = new InMemoryExerciseSets();
            var set = StoredSet(9, "", new DateTime(2024, 3, 4));
            set.ComparisonSet = olderComparison;
            await sets.SaveExerciseSet(set);

            set.ComparisonSet = newComparison;
            set.ComparisonCloudId = "newer";
            // With false, the stored comparison from the read-back replaces the newer one. With
            // true, the set's own comparison and its CloudId survive the refresh.
            await set.SaveWithRefreshedData(false, new EventAggregator(), sets);
            Assert.Same(olderComparison, set.ComparisonSet);

            set.ComparisonSet = newComparison;
            set.ComparisonCloudId = "newer";
            await set.SaveWithRefreshedData(true, new EventAggregator(), sets);
            Assert.Same(newComparison, set.ComparisonSet);
            Assert.Equal("newer", set.ComparisonCloudId);
        }

        [Fact]
        public async Task ANewSetIsSavedWithoutReadingItBackFirst()
        {
            var sets = new InMemoryExerciseSets();
            var set = new ExerciseSet { Notes = "first set" };

            // This set was never saved, so RefreshSet would find no entry. The zero refresh count
            // shows the read-back is skipped for a new set.
            await set.SaveWithRefreshedData(true, new EventAggregator(), sets);

            Assert.Equal(0, sets.Refreshes);
            Assert.Equal(new[] { set }, sets.Saved);
        }

        [Fact]
        public void UnchangedNotesAreNotSavedAndNewSetsKeepTheirDate()
        {
            var created = new DateTime(2024, 5, 6);
            var newSet = new ExerciseSet { LastUpdate = created };
            var notes = new NotesScreenViewModel(new[] { newSet }, new OneLocation(), () => Task.FromResult(false));
            notes.SelectedSet = newSet;

            // A null note counts as no change, so nothing is listed.
            notes.SaveNotesCommand.Execute(null);
            Assert.Empty(notes.GetChangedNoteSets());

            notes.SaveNotesCommand.Execute("a note");
            Assert.Equal(new[] { newSet }, notes.GetChangedNoteSets());
            // This set was never stored, so editing its note leaves its LastUpdate as created,
            // unlike the stored set above.
            Assert.Equal(created, newSet.LastUpdate);

            notes.ResetChangedSets();
            Assert.Empty(notes.GetChangedNoteSets());
        }

        [Fact]
        public void SavingTheSameNoteAgainKeepsTheSetChanged()
        {
            var set = StoredSet(4, "old note", new DateTime(2024, 2, 3));
            var notes = new NotesScreenViewModel(new[] { set }, new OneLocation(), () => Task.FromResult(false));
            notes.SelectedSet = set;

            notes.SaveNotesCommand.Execute("new note");
            // Saving identical text a second time must not drop the set from the changed list,
            // since it still differs from the stored note.
            notes.SaveNotesCommand.Execute("new note");

            Assert.Equal(new[] { set }, notes.GetChangedNoteSets());
        }

        [Fact]
        public async Task SelectingASetShowsWhereItWasDone()
        {
            var set = StoredSet(3, "n", DateTime.Today);
            set.LocationId = 12;
            var notes = new NotesScreenViewModel(new[] { set }, new OneLocation(), () => Task.FromResult(false));

            notes.SelectedSet = set;
            // Yields once so the location lookup started by selecting the set can finish; the line
            // reads name, then city and state in brackets.
            await Task.Yield();

            Assert.Equal("North Gym (Tulsa, OK)", notes.LocationDataLine);
        }

        [Fact]
        public async Task LoadingMoreKeepsPagingUntilANotedSetArrivesOrTheSetsRunOut()
        {
            var all = new ObservableCollection<ExerciseSet>();
            var pages = 0;
            // Each call adds one set, and only the third has a note. The callback reports more
            // sets until the fifth call, when pages reaches 5.
            var notes = new NotesScreenViewModel(all, new OneLocation(), () =>
            {
                pages++;
                all.Add(StoredSet(pages, pages == 3 ? "third page" : null, DateTime.Today));
                return Task.FromResult(pages < 5);
            });

            // Loading more is expected to page until a noted set arrives: three calls, yielding
            // one set with notes.
            notes.LoadMoreSetsCommand.Execute();
            await Task.Yield();
            Assert.Equal(3, pages);
            Assert.Single(notes.SetsContainingNotes);

            // LoadEnoughSets keeps paging until the callback reports no more sets, here at the
            // fifth call.
            await notes.LoadEnoughSets();
            Assert.Equal(5, pages);
        }

        [Fact]
        public void ClosingTheNotesBoxTellsTheExerciseScreen()
        {
            var notes = new NotesScreenViewModel(Array.Empty<ExerciseSet>(), new OneLocation(), () => Task.FromResult(false));
            var closed = 0;
            notes.Closing += (s, e) => closed++;

            // CloseCommand is expected to raise Closing exactly once.
            notes.CloseCommand.Execute();

            Assert.Equal(1, closed);
        }
    }
}
