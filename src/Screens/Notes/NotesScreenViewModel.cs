/*
 * Holds the state behind the notes screen: all sets, the derived list of sets that have notes, the
 * selected set, its location text, and which sets had their notes edited. SetsContainingNotes is
 * rebuilt as a new collection whenever AllSets is replaced, the source collection raises a change,
 * or a save alters a note. More sets arrive through a supplied loader that returns whether further
 * sets remain. Callers read GetChangedNoteSets after editing and clear that record with
 * ResetChangedSets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util;
using Galroza.Util.Extensions;
using Prism.Commands;

namespace Galroza.Screens.Notes {
    public class NotesScreenViewModel : BindableBase {
        /// <summary>
        /// LoadEnoughSets keeps loading until this many sets with notes exist or the loader runs
        /// dry.
        /// </summary>
        private const int NumberOfSetsNeededToIntroduceAScrollbar = 7;

        /// <summary>
        /// Maps each saved set to whether any save changed its notes. Once an entry is true it
        /// stays true until ResetChangedSets.
        /// </summary>
        private readonly Dictionary<ExerciseSet, bool> _changedNotesSets;
        /// <summary>
        /// Set from the loader's return value; false stops both loading loops until SwapInNewData
        /// resets it.
        /// </summary>
        private bool _hasMoreLoadableSets = true;
        private Func<Task<bool>> _loadMoreSetsFunc;

        public NotesScreenViewModel(IEnumerable<ExerciseSet> sets, IRetrieveLocationData locationDataRetriever,
            Func<Task<bool>> loadMoreSetsFunc) {
            _loadMoreSetsFunc = loadMoreSetsFunc;
            AllSets = sets;
            LocationDataRetriever = locationDataRetriever;
            _changedNotesSets = new Dictionary<ExerciseSet, bool>();
            SaveNotesCommand = new DelegateCommand<string>(notes => {
                if (SelectedSet == null) {
                    return;
                }
                var isChanged = IsChanged(notes);
                // The earlier flag is ORed in. A set changed and later saved back to its original
                // text stays marked, and a first save with identical text records false.
                _changedNotesSets[SelectedSet] = isChanged || (_changedNotesSets.TryGetValue(SelectedSet, out var wasChanged) && wasChanged);
                if (isChanged) {
                    SelectedSet.Notes = notes;
                    if (!SelectedSet.IsTransient()) {
                        SelectedSet.LastUpdate = DateTime.Now;
                    }
                    UpdateSetsContainingNotes();
                }
            });

            LoadMoreSetsCommand = new DelegateCommand(async () => await LoadMoreSets());

            CloseCommand = new DelegateCommand(() => {
                Closing.RaiseEvent(this, new EventArgs());
            });
        }
        public DelegateCommand LoadMoreSetsCommand{ get; }

        /// <summary>
        /// Calls the loader until the filtered count moves or no sets remain. For example, with 5
        /// sets with notes and a first batch that has no notes, the count stays 5 and the loop
        /// loads again. The count only moves if the loaded sets reach AllSets and its
        /// CollectionChanged triggers a rebuild.
        /// </summary>
        private async Task LoadMoreSets() {
            var currentCount = SetsContainingNotes.Count;
            while (SetsContainingNotes.Count == currentCount && _hasMoreLoadableSets) {
                _hasMoreLoadableSets = await _loadMoreSetsFunc();
            }
        }

        /// <summary>
        /// Example: starting at 3 sets with notes, loading continues until at least 7, or until the
        /// loader returns false.
        /// </summary>
        public async Task LoadEnoughSets() {
            while (SetsContainingNotes.Count < NumberOfSetsNeededToIntroduceAScrollbar && _hasMoreLoadableSets) {
                _hasMoreLoadableSets = await _loadMoreSetsFunc();
            }
        }

        public ObservableCollection<ExerciseSet> SetsContainingNotes {
            get => _setsContainingNotes;
            set {
                _setsContainingNotes = value;
                NotifyPropertyChanged(nameof(SetsContainingNotes));
            }
        }

        /// <summary>
        /// Resets the loader state so loading resumes for the new data. The changed-sets record and
        /// SelectedSet are left as they are.
        /// </summary>
        public void SwapInNewData(IEnumerable<ExerciseSet> newSets, Func<Task<bool>> loadMoreSetsFunc) {
            _loadMoreSetsFunc = loadMoreSetsFunc;
            _hasMoreLoadableSets = true;
            AllSets = newSets;
        }

        private IEnumerable<ExerciseSet> _allSets;

        private ObservableCollection<ExerciseSet> _setsContainingNotes;

        /// <summary>
        /// Detaches from the old collection before replacing it, rebuilds the filtered list, then
        /// listens to the new one. The value must not be null, because the rebuild enumerates it.
        /// </summary>
        public IEnumerable<ExerciseSet> AllSets {
            get => _allSets;
            private set {
                RemoveCollectionChangedListener(_allSets);
                _allSets = value;
                NotifyPropertyChanged(nameof(AllSets));
                UpdateSetsContainingNotes();
                AddCollectionChangedListener(_allSets);
            }
        }

        private void RemoveCollectionChangedListener(IEnumerable<ExerciseSet> collection) {
            if (collection != null) {
                if (collection is System.Collections.Specialized.INotifyCollectionChanged notifyingCollection) {
                    notifyingCollection.CollectionChanged -= AllSetsCollectionChangedListener;
                }
            }
        }

        private void AddCollectionChangedListener(IEnumerable<ExerciseSet> collection) {
            if (collection != null) {
                if (collection is System.Collections.Specialized.INotifyCollectionChanged notifyingCollection) {
                    notifyingCollection.CollectionChanged += AllSetsCollectionChangedListener;
                }
            }
        }

        private void AllSetsCollectionChangedListener(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            UpdateSetsContainingNotes();
        }

        private IRetrieveLocationData LocationDataRetriever { get; }

        /// <summary>
        /// Assigns a new collection rather than editing the old one, so bindings see a property
        /// change; for example, a set whose notes become empty drops out.
        /// </summary>
        private void UpdateSetsContainingNotes() {
            SetsContainingNotes =
                new ObservableCollection<ExerciseSet>(AllSets.Where(s => !string.IsNullOrEmpty(s.Notes)));
        }

        public DelegateCommand<string> SaveNotesCommand { get; set; }

        /// <summary>
        /// A plain string comparison, so null and "" differ. Saving "" for a set whose Notes is
        /// null counts as a change.
        /// </summary>
        private bool IsChanged(string notes) {
            return SelectedSet != null && notes != SelectedSet.Notes;
        }

        private ExerciseSet _selectedSet;

        public ExerciseSet SelectedSet {
            get => _selectedSet;
            set {
                _selectedSet = value;
                NotifyPropertyChanged(nameof(SelectedSet));
                UpdateLocationDataLine();
            }
        }

        /// <summary>
        /// LocationId 0 or no selection clears the line. "..." is shown only while the retrieval
        /// task is still pending, and also when the retrieval throws.
        /// </summary>
        private async void UpdateLocationDataLine() {
            if (SelectedSet == null || SelectedSet.LocationId == 0) {
                LocationDataLine = "";
                return;
            }

            try {
                var locationDataRetrieval = LocationDataRetriever.RetrieveLocationDataForId(SelectedSet.LocationId);
                if (!locationDataRetrieval.IsCompleted) {
                    LocationDataLine = "...";
                }

                LocationDataLine = (await locationDataRetrieval).CreateLocationDataString();
            }
            catch { //This shouldn't happen, but the location service may be unreachable.
                LocationDataLine = "...";
            }
        }

        private string _locationDataLine;

        public string LocationDataLine {
            get => _locationDataLine;
            set {
                _locationDataLine = value;
                NotifyPropertyChanged(nameof(LocationDataLine));
            }
        }

        public DelegateCommand CloseCommand { get; set; }

        /// <summary>
        /// Returns a new list of only the sets flagged true, so later saves do not alter it.
        /// </summary>
        public List<ExerciseSet> GetChangedNoteSets() {
            return _changedNotesSets.Where(p => p.Value).Select(p => p.Key).ToList();
        }

        public event EventHandler<EventArgs> Closing;

        /// <summary>
        /// Clears the flags for all sets.
        /// </summary>
        public void ResetChangedSets() {
            _changedNotesSets.Clear();
        }
    }
}
