/*
 * Lets the user build a routine of exercises, starting from a routine passed in, else the first
 * stored routine found in a recent window, else the Routine.Custom default. Edits go into
 * CurrentRoutine in place, and its exercise list's change notifications refresh the Next command,
 * which needs at least one exercise. A preset-routine panel shown through PreferredRoutinesVisible
 * shares the Back command and label. While the screen is active, a session-switch subscription
 * publishes the current routine for saving; going back or Dispose removes it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using Galroza.Behaviors;
using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Infrastructure.Events;
using Galroza.Services;
using Galroza.Services.FilePaths;
using Galroza.Services.Session.Events;
using Galroza.UI.DragDrop;
using Galroza.Util;
using Prism.Commands;
using Prism.Events;

namespace Galroza.ViewModels
{
	public class PreferredRoutineScreenViewModel : BindableBase, IDisposable
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly string _screenBackLabel;
		private ObservableCollection<Routine> _selectableRoutines;
		/// <summary>
		/// The constructor and routine selection copy data into this same instance with
		/// ApplyRoutineData and the setter is never called, so the CollectionChanged handler stays
		/// attached to its exercise list.
		/// </summary>
		private Routine _currentRoutine = Routine.Custom;
		private ExerciseSelectionList _possibleExercises;
		private bool _preferredRoutinesVisible;
		private SubscriptionToken _subscription;

		public bool PreferredRoutinesVisible
		{
			get { return _preferredRoutinesVisible; }
			set
			{
				_preferredRoutinesVisible = value;
				NotifyPropertyChanged(nameof(PreferredRoutinesVisible));
				NotifyPropertyChanged(nameof(BackLabel));
			}
		}

		public PreferredRoutineScreenViewModel(IEventAggregator eventAggregator,
			IStoredRoutineDataService storedRoutineService, ObservableCollection<Routine> presetRoutines,
			ExerciseSelectionService selectionService, Routine useThisRoutine, string screenBackLabel)
		{
			_eventAggregator = eventAggregator;
			_screenBackLabel = screenBackLabel;
			SelectableRoutines = presetRoutines;
			PossibleExercises = selectionService.PrepareExercisePageData();

			InitCommands();

			// Attached before any routine data is applied, so if loading below changes the
			// exercise list, Next is refreshed as well.
			CurrentRoutine.Exercises.CollectionChanged += UpdateNextCanExecute;

			if (useThisRoutine != null)
			{
				CurrentRoutine.ApplyRoutineData(useThisRoutine);
			}
			else
			{
				// Debug builds look back 15 days, release builds 2 hours; at 14:00 a release build
				// asks for routines stored after 12:00, and only the first one returned is
				// applied.
				TimeSpan howFarBackToLook = Capabilities.IsDebugBuild ? TimeSpan.FromDays(15) : TimeSpan.FromHours(2);
				var storedRoutines = storedRoutineService.GetRoutinesAfterTime(DateTime.Now - howFarBackToLook).ToArray();
				if (storedRoutines.Any())
				{
					CurrentRoutine.ApplyRoutineData(storedRoutines.First().ToRoutine());
				}
			}

			// Runs after whichever branch applied data, or none did.
			CurrentRoutine.DetermineInsertionIndex();

			AddSubscription();
		}

		private void InitCommands()
		{
			// The first Back closes the preset panel if it is open and re-enables buttons; only a
			// Back with the panel closed leaves, dropping the session-switch subscription before
			// publishing.
			BackCommand = new DelegateCommand(() =>
			{
				if (PreferredRoutinesVisible)
				{
					PreferredRoutinesVisible = false;
					DisableAfterClickBehavior.ReEnableButtons();
				}
				else
				{
					RemoveSubscription();
					_eventAggregator.GetEvent<BackFromRoutineScreen>().Publish();
				}
			});

			
			NextCommand = new DelegateCommand(() =>
			{
				_eventAggregator.GetEvent<RoutineScreenFinished>().Publish(CurrentRoutine);
			}, () => CurrentRoutine.Exercises.Any());

			// A null exercise type is refused by CanExecute and ignored by the action; CanExecute
			// is refreshed after each add.
			AddExerciseCommand = new DelegateCommand<ExerciseType?>((t) =>
			{
				if (t != null)
				{
					CurrentRoutine.AddExercise(t.Value);
				}
				AddExerciseCommand.RaiseCanExecuteChanged();
			}, (t) => t != null);

			RemoveExerciseCommand = new DelegateCommand<RoutineExercise>((e) =>
			{
				CurrentRoutine.RemoveExercise(e);
				AddExerciseCommand.RaiseCanExecuteChanged();
			});

			RoutineSelectedCommand = new DelegateCommand<Routine>(HandleRoutineSelected);

			ShowPreferredRoutinesCommand = new DelegateCommand(() => { PreferredRoutinesVisible = true; });
		}

		private void AddSubscription()
		{
			if (_subscription == null)
			{
				// The null check keeps repeated calls from adding a second handler; each session
				// switch publishes the current routine for saving.
				_subscription = _eventAggregator.GetEvent<SessionSwitching>().Subscribe((() =>
				{
					_eventAggregator.GetEvent<RoutineNeedsSaving>().Publish(CurrentRoutine);
				}));
			}
		}

		private void RemoveSubscription()
		{
			if (_subscription != null)
			{
				_subscription.Dispose();
				_subscription = null;
			}
		}

		public DelegateCommand<Routine> RoutineSelectedCommand { get; set; }

		public DelegateCommand<RoutineExercise> RemoveExerciseCommand { get; set; }
		public DelegateCommand<ExerciseType?> AddExerciseCommand { get; set; }

		public ObservableCollection<Routine> SelectableRoutines
		{
			get { return _selectableRoutines; }
			set
			{
				_selectableRoutines = value;
				NotifyPropertyChanged("SelectableRoutines");
			}
		}

		public Routine CurrentRoutine
		{
			get { return _currentRoutine; }
			private set
			{
				_currentRoutine = value;
				NotifyPropertyChanged("CurrentRoutine");
			}
		}

		private void UpdateNextCanExecute(object sender, NotifyCollectionChangedEventArgs e)
		{
			NextCommand.RaiseCanExecuteChanged();
		}
		public ExerciseSelectionList PossibleExercises
		{
			get { return _possibleExercises; }
			set { _possibleExercises = value;
				NotifyPropertyChanged(nameof(PossibleExercises));
			}
		}
		public DelegateCommand BackCommand { get; set; }
		public DelegateCommand NextCommand { get; set; }
		public DelegateCommand ShowPreferredRoutinesCommand { get; set; }

		private void HandleRoutineSelected(Routine routine)
		{
			CurrentRoutine.ApplyRoutineData(routine);
			PreferredRoutinesVisible = false;
		}

		/// <summary>
		/// Detaches the exercise-list handler and the session subscription; if Back already removed
		/// the subscription, that part does nothing.
		/// </summary>
		public void Dispose()
		{
			CurrentRoutine.Exercises.CollectionChanged -= UpdateNextCanExecute;
			RemoveSubscription();
		}

		/// <summary>
		/// Only exercises marked new can be dragged; any other data, null included, cannot.
		/// </summary>
		public static bool CanDrag(object data)
		{
			if (data is RoutineExercise routine)
			{
				return routine.IsNew;
			}
			return false;
		}
		
		/// <summary>
		/// An index equal to the item count means dropping after the last item and is always
		/// accepted; inside the list only a position held by a new exercise accepts. With 3 items,
		/// index 3 is accepted, index 1 only if items[1].IsNew, index -1 never.
		/// </summary>
		public static bool CanDrop(ItemCollection items, int index)
		{
			if (index < 0)
			{
				return false;
			}
			if (index == items.Count)
			{
				return true;
			}
			if (items[index] is RoutineExercise routine)
			{
				return routine.IsNew;
			}
			return false;
		}

		/// <summary>
		/// While the preset panel is open, Back only closes it, so the label reads "Back";
		/// otherwise it shows the label given at construction.
		/// </summary>
		public string BackLabel => PreferredRoutinesVisible ? "Back" : _screenBackLabel;
	}
}
