/*
 * Drives a user's dashboard. Construction starts two background loads: the exercise types
 * performed and the user's set statistics. Choosing an exercise type, or none for all sets,
 * replaces the paged DataLoader of past sets. Each new loader is handed to the embedded
 * NotesScreenViewModel so the notes panel pages through the same items. ShowEditNotesCommand opens
 * the notes box and is disabled while it is open; closing it saves every set whose notes changed.
 * The remaining commands publish Prism navigation events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Events;
using Galroza.Model;
using Galroza.Screens.Notes;
using Galroza.Services.Session;
using Galroza.Data.Wpf;
using Galroza.Controls.GraphContainer;
using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Infrastructure.Events;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf;
using Galroza.Utils.Exercise;
using JetBrains.Annotations;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BindableBase = Prism.Mvvm.BindableBase;

namespace Galroza.ViewModels
{
     public class DashboardViewModel : BindableBase
    {
        /// <summary>
        /// Passed as the page size to every DataLoader created in ProcessSelectedSetChanged.
        /// </summary>
        private const int SetsPerPage = 20;

        private readonly IEventAggregator _eventAggregator;
        private readonly IExerciseSetDataService _dataService;

        private List<List<ExerciseConfiguration>> _exercisesPerformed;
        private ExerciseConfiguration _selectedPastSetType;

        private bool _showOnlySelectedSets;
        private bool _notesBoxVisible;
        private bool _canSyncToCloud;

        private UserExerciseSetsStats _exerciseSetsStats;
        private bool _editProfileVisible;
        private DataLoader<ExerciseSet> _dataLoader;
        private bool _showingAll;

        public DashboardViewModel(IEventAggregator eventAggregator, Session session, IExerciseSetDataService dataService,
            IRetrieveLocationData locationDataRetriever, IRetrieveUserData userDataRetriever)
        {
            LocationDataRetriever = locationDataRetriever;
            UserDataRetriever = userDataRetriever;

            _eventAggregator = eventAggregator;
            _dataService = dataService;
            SelectedSets = new ObservableCollection<ColoredExerciseSet>();

            ContinueCommand = new DelegateCommand(() => eventAggregator.GetEvent<BeganRoutineSetup>().Publish());
            BackCommand = new DelegateCommand(() => eventAggregator.GetEvent<CurrentSessionEnded>().Publish());

            SelectedSetTypeChanged =
                new DelegateCommand<ExerciseConfiguration>(ProcessSelectedSetChanged);
            SyncToCloudCommand = new DelegateCommand(() => eventAggregator.GetEvent<BeganPastDataSync>().Publish());

            // Starts with an empty collection and a load-more delegate that returns false.
            // UpdateNotesViewModel swaps in the loader's items and LoadMore once a loader exists.
            NotesViewModel = new NotesScreenViewModel(new ObservableCollection<ExerciseSet>(), LocationDataRetriever, () => Task.FromResult(false));
            NotesViewModel.Closing += NotesViewModelClosing;

            // LoadData is async void and returns at its first await, so the commands below are
            // assigned right after. Its continuations run on pool threads and may set DataLoader
            // at any point.
            LoadData(session.User);
            
            ScrollSetIntoViewCommand = new DelegateCommand<ExerciseSet>(set =>
            {
                NotesViewModel.SelectedSet = set;
                ScrollSetIntoView.RaiseEvent(this, new ExerciseSetEventArgs(set));
            });

            ShowEditNotesCommand = new DelegateCommand<ExerciseSet>(async set =>
            {
                NotesViewModel.SelectedSet = set;
                NotesBoxVisible = true;
                // Not executable while the box is open; the NotesBoxVisible setter re-raises
                // CanExecuteChanged when that flips.
                await NotesViewModel.LoadEnoughSets();
            }, set => !NotesBoxVisible);

            // Sync is offered only to users without a CloudId whose LastPastUserDataUpdate has
            // more than zero ticks, meaning it is later than DateTime.MinValue.
            CanSyncToCloud = (session.User.CloudId == null && session.User.LastPastUserDataUpdate.Ticks > 0);
            EditProfileVisible = session.User.CloudId == null;
            EditProfileCommand = new DelegateCommand(() => eventAggregator.GetEvent<BeganEditLocalUser>().Publish());
            // Does nothing until the first loader exists.
            LoadMoreCommand = new DelegateCommand(async () => { if (DataLoader != null) await DataLoader.LoadMore(); });
        }

        private IRetrieveUserData UserDataRetriever { get; }

        [UsedImplicitly]
        public DelegateCommand EditProfileCommand { get; set; }

        public bool CanSyncToCloud
        {
            get => _canSyncToCloud;
            set => SetProperty(ref _canSyncToCloud, value);
        }

        public event EventHandler<ExerciseSetEventArgs> ScrollSetIntoView;

        [UsedImplicitly]
        public DelegateCommand<ExerciseSet> ScrollSetIntoViewCommand { get; set; }

        private void ProcessSelectedSetChanged(ExerciseConfiguration config)
        {
            // A non-null config with the same machine type and exercise type as the current one is
            // ignored, so reselecting it keeps the loaded pages. Null always rebuilds: choosing
            // one exercise twice loads once, but choosing all twice loads twice.
            if (SelectedPastSetType?.MachineType == config?.MachineType &&
                SelectedPastSetType?.ExerciseType == config?.ExerciseType && config != null) return;

            SelectedPastSetType = config;

            // Each selection gets a new loader, so pages from the previous filter are dropped;
            // assigning it calls UpdateNotesViewModel.
            DataLoader = config == null
                ? new DataLoader<ExerciseSet>(_dataService.PagerForAll(), SetsPerPage)
                : new DataLoader<ExerciseSet>(_dataService.PagerForExercise(SelectedPastSetType), SetsPerPage);

            ShowingAll = config == null;

            // The first page is requested without awaiting, and its completion is not observed
            // here.
            IgnoreCompilerWarnings.IgnoreAwaitWarning(DataLoader.LoadMore());
        }

        private async void LoadData(User user)
        {
            // ProcessSelectedSetChanged(null) runs before listTask.Result is read, so the all-sets
            // loader exists even if fetching the list failed. In that case Result throws inside
            // this continuation, and exercisesPerformedTask ends faulted.
            var exercisesPerformedTask = Task.Run(() => _dataService.GetExercisesPerformed()).ContinueWith(listTask =>
            {
                // Always start by displaying all
                ProcessSelectedSetChanged(null);

                ExercisesPerformed = ToExercisesPerformedList(listTask.Result);
            });

            var statsTask = UserDataRetriever.RetrieveExerciseSetsStats((user))
                .AsTask()
                .ContinueWith(task => Stats = task.Result);

            try
            {
                // Awaiting both tasks together lets the catch below absorb a failure from either,
                // so it does not leave this async void method.
                await Task.WhenAll(exercisesPerformedTask, statsTask);
            }
            catch (Exception)
            {
                // The dashboard stays usable without past data or stats when loading them fails
            }
        }

        /// <summary>
        /// Builds rows in a fixed order (Lever, Stretch, KAT1, KAT2), skipping absent keys and any
        /// other machine type. For example, keys {KAT2, Lever} give [Lever list, KAT2 list], and an
        /// empty dictionary gives an empty list.
        /// </summary>
        private static List<List<ExerciseConfiguration>> ToExercisesPerformedList(
            Dictionary<MachineType, List<ExerciseConfiguration>> exercisesByMachine)
        {
            var exercisesPerformed = new List<List<ExerciseConfiguration>>();

            //stretching is wrapped in with the apparatuses so that it doesn't look like something is missing
            if (exercisesByMachine.ContainsKey(MachineType.Lever))
            {
                exercisesPerformed.Add(exercisesByMachine[MachineType.Lever]);
            }
            if (exercisesByMachine.ContainsKey(MachineType.Stretch))
            {
                exercisesPerformed.Add(exercisesByMachine[MachineType.Stretch]);
            }

            if (exercisesByMachine.ContainsKey(MachineType.KAT1))
            {
                exercisesPerformed.Add(exercisesByMachine[MachineType.KAT1]);
            }

            if (exercisesByMachine.ContainsKey(MachineType.KAT2))
            {
                exercisesPerformed.Add(exercisesByMachine[MachineType.KAT2]);
            }

            return exercisesPerformed;
        }

        public List<List<ExerciseConfiguration>> ExercisesPerformed
        {
            get => _exercisesPerformed;
            set => SetProperty(ref _exercisesPerformed, value);
        }

        [UsedImplicitly]
        public DelegateCommand<ExerciseConfiguration> SelectedSetTypeChanged { get; }

        // There comments tell ReSharper that these properties are set via XAML and relied upon on codebehind.
        [UsedImplicitly]
        public DelegateCommand ContinueCommand { get; set; }

        [UsedImplicitly]
        public DelegateCommand BackCommand { get; set; }

        private IRetrieveLocationData LocationDataRetriever { get; }

        public ExerciseConfiguration SelectedPastSetType
        {
            get => _selectedPastSetType;
            private set => SetProperty(ref _selectedPastSetType, value);
        }

        private void UpdateNotesViewModel()
        {
            // Passes the current loader's Items and its LoadMore, so the notes panel pages through
            // the dashboard's data.
            NotesViewModel.SwapInNewData(DataLoader.Items, DataLoader.LoadMore);
        }

        [UsedImplicitly]
        public ObservableCollection<ColoredExerciseSet> SelectedSets { get; set; }

        public bool ShowOnlySelectedSets
        {
            get => _showOnlySelectedSets;
            set => SetProperty(ref _showOnlySelectedSets, value);
        }

        [UsedImplicitly]
        public DelegateCommand SyncToCloudCommand { get; set; }

        [UsedImplicitly]
        public DelegateCommand<ExerciseSet> ShowEditNotesCommand { get; set; }

        public NotesScreenViewModel NotesViewModel { get; }

        private async void NotesViewModelClosing(object sender, EventArgs e)
        {
            // Hiding the box first makes ShowEditNotesCommand executable again while the saves are
            // still running.
            NotesBoxVisible = false;
            await SaveWorkoutNotes();
        }

        private async Task SaveWorkoutNotes()
        {
            // Sets are saved one at a time, in order. ResetChangedSets runs only after every save
            // completes, so a save that throws leaves the remaining sets still marked as changed.
            var changedSets = NotesViewModel.GetChangedNoteSets();

            if (changedSets.Any())
            {
                foreach (var set in changedSets)
                {
                    await ExerciseSetTools.SaveWithRefreshedData(set, false, _eventAggregator, _dataService);
                }
            }

            NotesViewModel.ResetChangedSets();
        }

        public bool NotesBoxVisible
        {
            get => _notesBoxVisible;
            set => SetProperty(ref _notesBoxVisible, value, () => { ShowEditNotesCommand.RaiseCanExecuteChanged(); });
        }

        public bool EditProfileVisible
        {
            get => _editProfileVisible;
            set => SetProperty(ref _editProfileVisible, value);
        }

        public UserExerciseSetsStats Stats
        {
            get => _exerciseSetsStats;
            set => SetProperty(ref _exerciseSetsStats, value);
        }

        public DataLoader<ExerciseSet> DataLoader
        {
            get => _dataLoader;
            // Every new loader is pushed into NotesViewModel; assigning the same instance again
            // does nothing.
            set => SetProperty(ref _dataLoader, value, UpdateNotesViewModel);
        }

        public DelegateCommand LoadMoreCommand { get; }

        public bool ShowingAll
        {
            get => _showingAll;
            set => SetProperty(ref _showingAll, value);
        }
    }
}
