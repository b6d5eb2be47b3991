/*
 * Runs one exercise screen. It copies live readings from an exercise-metrics source and a load
 * cell into display values, graph collections and command states, and at the end of a set it saves
 * the set and any edited notes. The constructor wires the commands, resets the statistics,
 * preloads two sounds and then starts LoadPastSets without waiting for it. When the past sets
 * arrive, the comparison set, protocol, ghost graphs, output graph, notes model and starting state
 * are built in that order. Until then ExerciseState is null. After that, the state objects drive
 * the set through public methods such as SaveExerciseSetDetails, ClearExerciseSetDetails,
 * PlayAfterSetSound, OnStop and OnCancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Media;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Data.Services;
using Galroza.Data.Wpf;
using Galroza.Infrastructure.Events;
using Galroza.Screens.ExerciseScreen.Calibration.Manual;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.Notes;
using Galroza.GraphMode;
using Galroza.Services.FilePaths;
using Prism.Commands;
using Prism.Mvvm;
using Galroza.Screens.ExerciseScreen.AutomaticInroad;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Services.ForceCell.Util;
using Galroza.Services.Session;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Galroza.Utils.Exercise;
using Prism.Events;

namespace Galroza.Screens.ExerciseScreen.ViewModel
{
	/// <summary>
	/// View model that the exercise states receive as "this" and call back into. It also publishes
	/// the routine-level navigation events through the event aggregator.
	/// </summary>
	public class ExerciseViewModel : BindableBase, IDisposable, IExerciseViewModel
	{
		private readonly IEventAggregator _eventAggregator;

		private Session _session;

		private MachineOptions _options;
		public Session Session
		{
			get { return _session; }
			private set { SetProperty(ref _session, value); }
		}

		public MachineOptions Options
		{
			get { return _options; }
			set { SetProperty(ref _options, value); }
		}

		public ExerciseSet ExerciseSet
		{
			get { return _exerciseSet; }
			set { SetProperty(ref _exerciseSet, value); }
		}

		/// <summary>
		/// Several steps here depend on their order. ExerciseMetrics is assigned before the
		/// statistics are reset, so the Handle calls copy the reset values into SetValues.
		/// CalibrationViewModel reads _options, which is set earlier through Options. LoadPastSets
		/// is started last and returns at its first await, so the constructor finishes before the
		/// protocol and ExerciseState exist.
		/// </summary>
		public ExerciseViewModel(IEventAggregator eventAggregator, Session session, MachineOptions options, Action<string, Exception> notifyExceptionAction, IExerciseMetrics exerciseMetrics, ExerciseSet exerciseSet, string startingState, ILoadCellState loadCellState, IRetrieveLocationData locationDataRetriever)
		{
			GraphParams = new GraphParameters();
			SetValues = new ExerciseValues
			{
				NormalForegroundBrush = new SolidColorBrush(Colors.White),
				BetterForegroundBrush = new SolidColorBrush(Colors.LimeGreen)
			};
			_eventAggregator = eventAggregator;
			Session = session;
			Options = options;
			_dataService = session.ExerciseSetService;
			ExerciseMetrics = exerciseMetrics;
			// The metrics object is told which direction counts as concentric for this exercise's
			// configuration.
			ExerciseMetrics.PositiveIsConcentric = exerciseSet.ExerciseConfiguration.PositiveIsConcentric;
			LoadCellState = loadCellState;
			LocationDataRetriever = locationDataRetriever;

			_exerciseSet = exerciseSet;
			_startingState = startingState;
			_selectedExercise = ExerciseSet.Exercise;
			RaisePropertyChanged(nameof(ExerciseName));

			// If anything has subscribed to OnSetStarted, pressing Start only raises that event
			// and leaves calling Start to the subscriber. Start runs directly only when there are
			// no subscribers. The command is enabled only while the load cell reports both ready
			// and calibrated.
			StartCommand = new DelegateCommand(() =>
			{
				if (OnSetStarted != null)
				{
					OnSetStarted(this, null);
				}
				else
				{
					Start();
				}
			},
				() =>
					LoadCellState.IsReady && LoadCellState.IsCalibrated
				);

			// Stop, Finish, Back and Cancel all forward to whichever IExerciseState is current.
			// The exercise flow therefore lives in the state objects, not here.
			StopCommand = new DelegateCommand(
				() =>
				{
					ExerciseState.FinishExercise();
				});

			FinishCommand = new DelegateCommand(
				() =>
				{
					ExerciseState.GoNext();
				},
				() => FinishVisible
				);

			BackCommand = new DelegateCommand(
				() =>
				{
					ExerciseState.GoBack();
				},
				() => CanGoBack
				);

			CancelCommand = new DelegateCommand(
				() =>
				{
					ExerciseState.CancelExercise();
				},
				() => CancelVisible
				);

			// Selects the set in the notes view, then raises ScrollSetIntoView so a view handler
			// can bring that set on screen.
			ScrollSetIntoViewCommand = new DelegateCommand<ExerciseSet>(set =>
			{
				NotesViewModel.SelectedSet = set;
				// scroll to current _set
				ScrollSetIntoView.RaiseEvent(this, new ExerciseSetEventArgs(set));
			});

			EndRoutineCommand = new DelegateCommand(
				() =>
				{
					_eventAggregator.GetEvent<EndedRoutine>().Publish();
				},
				() => CanEndRoutine);

			SkipExerciseCommand = new DelegateCommand(
				() =>
				{
					_eventAggregator.GetEvent<NextAfterExercise>().Publish();
				});

			NotifyExceptionAction = notifyExceptionAction;
			// Fills slot 0 of LatestTimeSpan, which creates the two-slot collection that the graph
			// binds to.
			SetGraphTimeSpan(0, TimeSpan.FromTicks(0));

			// Reset first, then push the reset max, intensity, output and time into SetValues so
			// the display starts from the metrics' fresh values.
			ExerciseMetrics.ResetStatistics();
			HandleMaxChanged(ExerciseMetrics.Max);
			HandleIntensityChanged(ExerciseMetrics.Intensity);
			HandleOutputUpdated();
			HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));

			TareCommand = new DelegateCommand(() =>
			{
				ExerciseMetrics?.Tare();
			});

			AdjustSpeedCommand = new DelegateCommand<string>(AdjustSpeed, CanAdjustSpeed);
			AdjustParameterCommand = new DelegateCommand<string>(AdjustParameter, CanAdjustParameter);
			GraphParams.NumPaddingColumns = 1;
			GraphParams.NumPaddingColumnsSmall = 2;

			SelectPastExerciseSetCommand = new DelegateCommand<ExerciseSet>(SelectPastExerciseSet);
			// Opens the notes box for the chosen set. The command is disabled while the box is
			// already open; NotesBoxVisible re-evaluates it whenever it changes.
			ShowEditNotesCommand = new DelegateCommand<ExerciseSet>(set =>
			{
				NotesViewModel.SelectedSet = set;
				NotesBoxVisible = true;
			}, set => !NotesBoxVisible);

			// A stored speed of zero or more is adopted. A negative stored speed keeps the current
			// field value, which is 0 at this point.
			Speed = ExerciseSet.Speed >= 0 ? ExerciseSet.Speed : Speed;

			// The two finish sounds load in the background here, so PlayAfterSetSound later only
			// has to start playback.
			_betterPlayer = new SoundPlayer(Paths.ApplicationPath + "\\Media\\Finish.wav");
			_betterPlayer.LoadAsync();

			_worsePlayer = new SoundPlayer(Paths.ApplicationPath + "\\Media\\FinishUnder.wav");
			_worsePlayer.LoadAsync();

			// A null protocol type is ignored. A protocol picked here is always built with the
			// motor controller flag false, unlike SetupProtocolFromSet.
			SelectProtocolCommand = new DelegateCommand<ProtocolType?>(type =>
			{
				if (type != null)
				{
					var protocol = MakeProtocol((ProtocolType)type, false);
					Protocol = protocol;
					Protocol.OnSelected();
				}

			});
			AddExerciseCommand = new DelegateCommand(() =>
			{
				_eventAggregator.GetEvent<BeganEditingRoutine>().Publish();
			});
			CalibrationViewModel = new CalibrationViewModel(ExerciseMetrics, _options.MachineType);
			InitInroadViewModels();

			LoadPastSets();
		}

		private void InitInroadViewModels()
		{
		}

		private CalibrationViewModel _calibrationViewModel;
		public CalibrationViewModel CalibrationViewModel
		{
			get
			{
				return _calibrationViewModel;
			}
			set
			{
				SetProperty(ref _calibrationViewModel, value);
			}
		}

		/// <summary>
		/// Shown whenever the load cell is not calibrated. LoadCellStatePropertyChanged raises this
		/// when IsCalibrated changes.
		/// </summary>
		public bool CalibrationVisible => !LoadCellState.IsCalibrated;

		public DelegateCommand AddExerciseCommand { get; set; }
		public DelegateCommand SkipExerciseCommand { get; set; }

		/// <summary>
		/// True only before a set starts and when the session is not on its last exercise. The
		/// StartVisible setter raises the change for this property.
		/// </summary>
		public bool CanSkipExercise
		{
			get
			{
				return !Session.OnLastExercise && StartVisible;
			}
		}

		/// <summary>
		/// The setter also re-evaluates EndRoutineCommand, whose CanExecute reads this value.
		/// </summary>
		public bool CanEndRoutine
		{
			get
			{
				return _canEndRoutine;
			}
			set
			{
				SetProperty(ref _canEndRoutine, value);
				EndRoutineCommand.RaiseCanExecuteChanged();
			}
		}


		public bool CanGoBack => Session.IsBackVisible;

		public bool CanGoNext => Session.IsNextVisible;

		/// <summary>
		/// False while no protocol exists, which is the case until the past sets have loaded.
		/// </summary>
		private bool CanAdjustParameter(string arg)
		{
			return _protocol != null && _protocol.CanAdjustParameter(arg);
		}

		private void AdjustParameter(string obj)
		{
			_protocol?.AdjustParameter(obj);
		}

		public DelegateCommand<string> AdjustParameterCommand { get; set; }
		private IProtocol _protocol;

		/// <summary>
		/// The setter unhooks and disposes the old protocol before storing the new one, then
		/// subscribes to the new one. A null value would fail in WireUpProtocol, which is why
		/// Dispose clears the field directly. After the swap it refreshes the protocol-type flags
		/// and passes the current comparison set to the new protocol through
		/// UpdateEstimatedParameterValue.
		/// </summary>
		public IProtocol Protocol
		{
			get
			{
				return _protocol;
			}
			set
			{
				DisposeProtocol(_protocol);
				SetProperty(ref _protocol, value);
				AdjustParameterCommand.RaiseCanExecuteChanged();
				WireUpProtocol(_protocol);
				RaisePropertyChanged(nameof(IsInroad));
				RaisePropertyChanged(nameof(IsCountdown));
				RaisePropertyChanged(nameof(IsTimeTrial));

				UpdateEstimatedParameterValue();
			}
		}
		private bool _canAddExercise;

		public bool CanAddExercise
		{
			get
			{
				return _canAddExercise;
			}
			set
			{
				SetProperty(ref _canAddExercise, value);
			}
		}

		public ExerciseValues SetValues
		{
			get
			{
				return _setValues;
			}
			private set
			{
				SetProperty(ref _setValues, value);
			}
		}

		public GraphParameters GraphParams
		{
			get
			{
				return _graphParams;
			}
			set
			{
				SetProperty(ref _graphParams, value);
			}
		}

		/// <summary>
		/// The past sets are fetched and filtered on a worker thread, keeping only sets older than
		/// the current one. ConfigureAwait(true) resumes on the captured context, so
		/// PastExerciseSets and OnPastSetsLoaded run where the bindings live. Being async void, an
		/// exception after the await is not returned to the constructor.
		/// </summary>
		private async void LoadPastSets()
		{
			var temp = await 
				Task.Run(() =>
					// ReSharper disable once PossibleMultipleEnumeration
					_dataService.GetPastSetsByExercise(ExerciseSet).Where(s => SharedViewModelUtils.OnlyOlderThanCurrentSet(s, ExerciseSet)).ToList()).ConfigureAwait(true);
			PastExerciseSets = temp;
			OnPastSetsLoaded();
		}

		/// <summary>
		/// UpdateApplesToApplesSet must run before the states are built, because applying a state
		/// may need the protocol and graphs. The notes model receives the freshly loaded past sets.
		/// </summary>
		private void OnPastSetsLoaded()
		{
			UpdateApplesToApplesSet();
			NotesViewModel = new NotesScreenViewModel(PastExerciseSets, LocationDataRetriever, ()=>Task.FromResult(false));
			NotesViewModel.Closing += NotesViewModelClosing;
			SetupStartingState(_startingState);
		}

		/// <summary>
		/// Hides the box, then saves the changed notes. For a transient exercise set, the current
		/// set's own notes are left out of this save.
		/// </summary>
		private async void NotesViewModelClosing(object sender, EventArgs e)
		{
			NotesBoxVisible = false;
			await SaveWorkoutNotes(ExerciseSet.IsTransient()).ConfigureAwait(true);
		}

		public NotesScreenViewModel NotesViewModel
		{
			get
			{
				return _notesViewModel;
			}
			set
			{
				SetProperty(ref _notesViewModel, value);
			}
		}

		public Action<string, Exception> NotifyExceptionAction
		{
			get
			{
				return _notifyExceptionAction;
			}
			set
			{
				SetProperty(ref _notifyExceptionAction, value);
			}
		}

		/// <summary>
		/// Creates a fresh output collection and a handler that writes each new point's value into
		/// CumulativeOutputs slot 0 before calling the given action. It then subscribes to the
		/// metrics' point collection and replays any points already recorded, so the graph catches
		/// up with data gathered before this call.
		/// </summary>
		protected void SetupOutputGraphPoints(Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> outputPointsAfterAddAction)
		{
			OutputGraphPoints = new ObservableCollection<TimeSpanDataPoint>();
			_outputPointsAfterAddAction = MakePointsAddedHandler(0, outputPointsAfterAddAction);
			ExerciseMetrics.TimeSpanData.CollectionChanged += OutputGraphPoints_HandleForceCellPointsChanged;
			if (ExerciseMetrics.TimeSpanData.Any())
			{
				ProtocolNumberCrunching.AddPointsToCollection(ExerciseMetrics.TimeSpanData, OutputGraphPoints, ProtocolNumberCrunching.MakeNextOutputPoint, _outputPointsAfterAddAction);
			}
		}

		/// <summary>
		/// Only Add and Reset are handled. Added raw points are turned into output points and
		/// appended, and Reset empties the graph. Any other collection action throws.
		/// </summary>
		private void OutputGraphPoints_HandleForceCellPointsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					{
						ProtocolNumberCrunching.AddPointsToCollection(e.NewItems.Cast<TimeSpanDataPoint>(), OutputGraphPoints, ProtocolNumberCrunching.MakeNextOutputPoint, _outputPointsAfterAddAction);
						break;
					}
				case NotifyCollectionChangedAction.Reset:
					{
						OutputGraphPoints.Clear();
						break;
					}
				default:
					{
						throw new Exception("unhandled collection action: " + e.Action.ToString());
					}
			}
		}

		/// <summary>
		/// Unhooks every handler this instance attached, then releases the sound players, the
		/// protocol and the calibration model. Setting ExerciseMetrics to null goes through its
		/// setter, which unhooks the metrics once more; removing a handler that is not attached
		/// does nothing.
		/// </summary>
		public void Dispose()
		{
			if (ExerciseMetrics != null)
			{
				ExerciseMetrics.PropertyChanged -= ExerciseMetricsPropertyChanged;
				ExerciseMetrics.TimeSpanData.CollectionChanged -= OutputGraphPoints_HandleForceCellPointsChanged;
			}

			_betterPlayer.Dispose();
			_worsePlayer.Dispose();
			ExerciseMetrics = null;

			if (NotesViewModel != null)
			{
				NotesViewModel.Closing -= NotesViewModelClosing;
			}

			DisposeProtocol(Protocol);
			_protocol = null;
			LoadCellState.PropertyChanged -= LoadCellStatePropertyChanged;
			CalibrationViewModel.Dispose();
		}

		/// <summary>
		/// Null is allowed and does nothing. Otherwise the protocol is disposed and this view
		/// model's handler is removed from it.
		/// </summary>
		private void DisposeProtocol(IProtocol protocol)
		{
			if (protocol == null)
			{
				return;
			}
			protocol.Dispose();
			protocol.PropertyChanged -= ProtocolOnPropertyChanged;
		}

		private void WireUpProtocol(IProtocol protocol)
		{
			protocol.PropertyChanged += ProtocolOnPropertyChanged;
		}

		/// <summary>
		/// Only ParameterValue changes matter here; they re-evaluate whether the adjust-parameter
		/// buttons are enabled.
		/// </summary>
		private void ProtocolOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			switch (args.PropertyName)
			{
				case nameof(_protocol.ParameterValue):
					AdjustParameterCommand.RaiseCanExecuteChanged();
					break;
			}

		}

		/// <summary>
		/// All four state objects are created together so that any state can switch to any other
		/// through this view model. Only the starting state is applied.
		/// </summary>
		private void SetupStartingState(string startingState)
		{
			BeforeState = new BeforeExerciseState(this);
			DuringState = new DuringExerciseState(this);
			AfterState = new AfterExerciseState(this);
			SummaryState = new ExerciseSummaryState(this);

			SetExerciseState(GetExerciseStateByMagicString(startingState));
		}

		/// <summary>
		/// The comparison set comes from the exercise set. With no comparison set the protocol
		/// falls back to Inroad. The graph callback reads Protocol each time a point is added, so
		/// points reach whichever protocol is current at that moment.
		/// </summary>
		private void UpdateApplesToApplesSet()
		{
			LastApplesToApplesExerciseSet = ExerciseSet.ComparisonSet;
			Protocol = MakeProtocol(ExerciseSet?.ComparisonSet?.Protocol??ProtocolType.Inroad, false);
			Protocol.OnSelected();
			PreparePreviousSetVariables();
			SetupOutputGraphPoints((p, _) => Protocol.OnPointGraphed(p, _));
		}

		/// <summary>
		/// Any type other than Countdown or TimeTrial, including Inroad, gets an InroadProtocol.
		/// </summary>
		private IProtocol MakeProtocol(ProtocolType protocol, bool motorControllerEnabled)
		{
			IProtocol updatedProtocol;
			switch (protocol)
			{
				case ProtocolType.Inroad:
					{
						updatedProtocol = new InroadProtocol(this, motorControllerEnabled);
						break;
					}
				case ProtocolType.Countdown:
					{
						updatedProtocol = new CountdownProtocol(this, motorControllerEnabled);
						break;
					}
				case ProtocolType.TimeTrial:
					{
						updatedProtocol = new TimeTrialProtocol(this, motorControllerEnabled);
						break;
					}
				default:
					{
						updatedProtocol = new InroadProtocol(this, motorControllerEnabled);
						break;
					}
			}

			return updatedProtocol;
		}

		/// <summary>
		/// The ghost collections are cleared in place instead of replaced, so existing bindings
		/// keep the same objects. With a comparison set, the previous max, intensity, output and
		/// time are copied, and the set's detailed data is loaded twice: once accumulated into
		/// output points and once unchanged as force points. Slot 1 of CumulativeOutputs and
		/// GraphMax holds the previous set's values. Without a comparison set, every previous value
		/// is zeroed.
		/// </summary>
		private void PreparePreviousSetVariables()
		{
			if (GhostCarOutputPoints == null)
			{
				GhostCarOutputPoints = new ObservableCollection<TimeSpanDataPoint>();
			}
			if (GhostCarForcePoints == null)
			{
				GhostCarForcePoints = new ObservableCollection<TimeSpanDataPoint>();
			}

			GhostCarOutputPoints.Clear();
			GhostCarForcePoints.Clear();

			if (LastApplesToApplesExerciseSet != null)
			{
				SetValues.PreviousMax = LastApplesToApplesExerciseSet.MaxLoad;
				SetValues.PreviousIntensity = LastApplesToApplesExerciseSet.Intensity;
				SetValues.PreviousOutput = LastApplesToApplesExerciseSet.Output;
				SetValues.PreviousTime = TimeSpan.FromSeconds(LastApplesToApplesExerciseSet.ElapsedSeconds);
				// The previous set's speed is adopted only when no speed is set yet. For example,
				// current 0 with previous 35 gives 35, while current 20 keeps 20.
				Speed = Speed <= 0 && LastApplesToApplesExerciseSet.Speed >= 0
					? LastApplesToApplesExerciseSet.Speed
					: Speed;

				ProtocolNumberCrunching.AddPointsToCollection(LastApplesToApplesExerciseSet.DetailedData.ToTimeSpanDataPoints(), GhostCarOutputPoints, ProtocolNumberCrunching.MakeNextOutputPoint);
				ProtocolNumberCrunching.AddPointsToCollection(LastApplesToApplesExerciseSet.DetailedData.ToTimeSpanDataPoints(), GhostCarForcePoints, (current, last) => current);
				SetCumulativeOutput(1, SetValues.PreviousOutput);
				SetGraphMax(1, SetValues.PreviousMax);

			}
			else
			{
				SetValues.PreviousMax = 0;
				SetGraphMax(1, SetValues.PreviousMax);
				SetValues.PreviousIntensity = 0;
				SetValues.PreviousOutput = 0;
				SetValues.PreviousTime = TimeSpan.FromTicks(0);
			}

			UpdateDifferenceVisible();
			UpdateEstimatedParameterValue();
		}

		void UpdateEstimatedParameterValue()
		{
			_protocol?.OnPreviousSetChanged(LastApplesToApplesExerciseSet);
		}


		/// <summary>
		/// Slot 0 of GraphMax tracks the live set's max, and slot 1 the comparison set's.
		/// </summary>
		private void HandleMaxChanged(double max)
		{
			SetValues.Max = max;
			SetGraphMax(0, max);
		}

		private void HandleIntensityChanged(double intensity)
		{
			SetValues.Intensity = intensity;
		}

		private void HandleOutputUpdated()
		{
			// Output is shown at one tenth of the raw value. For example, RawOutput 1234 becomes
			// 123.4.
			SetValues.Output = ExerciseMetrics.RawOutput / 10.0;
		}

		private void HandleTimeUpdated(TimeSpan elapsedTime)
		{
			SetValues.ElapsedTime = elapsedTime;
		}

		/// <summary>
		/// The setter detaches from the old metrics, including its point collection, and attaches
		/// only the PropertyChanged handler to the new one. The point-collection handler is
		/// attached by SetupOutputGraphPoints.
		/// </summary>
		public IExerciseMetrics ExerciseMetrics
		{
			get
			{
				return _exerciseMetrics;
			}
			set
			{
				if (_exerciseMetrics != null)
				{
					_exerciseMetrics.PropertyChanged -= ExerciseMetricsPropertyChanged;
					if (_exerciseMetrics.TimeSpanData != null)
					{
						_exerciseMetrics.TimeSpanData.CollectionChanged -= OutputGraphPoints_HandleForceCellPointsChanged;
					}
				}
				_exerciseMetrics = value;
				if (_exerciseMetrics != null)
				{
					_exerciseMetrics.PropertyChanged += ExerciseMetricsPropertyChanged;
				}
			}
		}

		/// <summary>
		/// Besides storing the value, the setter re-evaluates StartCommand and raises the change
		/// for CanSelectProtocol and CanSkipExercise, which both derive from it.
		/// </summary>
		public bool StartVisible
		{
			get
			{
				return _startVisible;
			}
			set
			{
				SetProperty(ref _startVisible, value);
				StartCommand?.RaiseCanExecuteChanged();
				RaisePropertyChanged(nameof(CanSelectProtocol));
				RaisePropertyChanged(nameof(CanSkipExercise));
			}
		}
		
		public bool StopVisible
		{
			get
			{
				return _stopVisible;
			}
			set
			{
				SetProperty(ref _stopVisible, value);
			}
		}

		public bool FinishVisible
		{
			get
			{
				return _finishVisible;
			}
			set
			{
				SetProperty(ref _finishVisible, value);
				FinishCommand?.RaiseCanExecuteChanged();
			}
		}

		public bool BackVisible
		{
			get
			{
				return _backVisible;
			}
			set
			{
				SetProperty(ref _backVisible, value);
				BackCommand?.RaiseCanExecuteChanged();
			}
		}

		public bool CancelVisible
		{
			get
			{
				return _cancelVisible;
			}
			set
			{
				SetProperty(ref _cancelVisible, value);
				CancelCommand?.RaiseCanExecuteChanged();
			}
		}


		public bool AdjustParameterVisible
		{
			get
			{
				return _adjustParameterVisible;
			}
			set
			{
				SetProperty(ref _adjustParameterVisible, value);
			}
		}


		public string ExerciseName
		{
			get
			{
				return _selectedExercise.Name();
			}
		}

		public ObservableCollection<TimeSpan> LatestTimeSpan
		{
			get
			{
				return _latestTimeSpan;
			}
			set
			{
				SetProperty(ref _latestTimeSpan, value);
			}
		}


		/// <summary>
		/// Requires the flag to be on, metrics to be present, and either a positive force or an
		/// active set.
		/// </summary>
		public bool ForceVisible
		{
			get
			{
				return ForceCanBeVisible && ExerciseMetrics != null && (ExerciseMetrics.Force > 0 || ExerciseMetrics.Active);
			}
		}

		public ExerciseSet LastApplesToApplesExerciseSet
		{
			get
			{
				return _lastApplesToApplesExerciseSet;
			}
			set
			{
				SetProperty(ref _lastApplesToApplesExerciseSet, value);
			}
		}

		public IExerciseState ExerciseState
		{
			get; private set;
		}

		public DelegateCommand StartCommand { get; set; }

		public DelegateCommand StopCommand { get; set; }
		public DelegateCommand FinishCommand { get; set; }
		public DelegateCommand BackCommand { get; set; }
		public DelegateCommand CancelCommand { get; set; }

		/// <summary>
		/// Only "Before" and "Summary" are accepted as starting states. Any other string throws
		/// InvalidOperationException.
		/// </summary>
		private IExerciseState GetExerciseStateByMagicString(string stateName)
		{
			switch (stateName)
			{
				case "Before":
					{
						return BeforeState;
					}
				case "Summary":
					{
						return SummaryState;
					}
				default:
					{
						throw new System.InvalidOperationException("Unknown state: " + stateName);
					}
			}
		}

		public void SetExerciseState(IExerciseState exerciseState)
		{
			ExerciseState = exerciseState;
			ExerciseState.ApplyState();
		}

		/// <summary>
		/// Accumulation stops first so the values copied into the set cannot change during the
		/// copy. The exercise date is taken from the first graph data point, so at least one point
		/// must exist. The set is saved before the notes, and SaveWorkoutNotes is told to skip the
		/// current set because it was just stored.
		/// </summary>
		public async Task SaveExerciseSetDetails()
		{
			ExerciseMetrics.StopAccumulating();

			ExerciseSet.MaxLoad = ExerciseMetrics.Max;
			ExerciseSet.Intensity = ExerciseMetrics.Intensity;
			ExerciseSet.ElapsedSeconds = ExerciseMetrics.ElapsedSeconds;

			ExerciseSet.ExerciseDate = ExerciseMetrics.GraphModeData[0].Time;
			SaveProtocolParameter();

			ExerciseSet.DetailedData = new ObservableCollection<GraphModeDataPoint>(ExerciseMetrics.GraphModeData);
			ExerciseSet.Speed = Speed;

			ExerciseSet.CalculateMaxes();
			ExerciseSet.LastUpdate = DateTime.Now;

			SharedViewModelUtils.SaveComparisonToSet(this);

			await _dataService.SaveExerciseSet(ExerciseSet);
			await SaveWorkoutNotes(true);
			Session.MarkCurrentExercisePerformed(ExerciseSet);
		}

		/// <summary>
		/// Requires a protocol. The protocol's type and parameter value are stored on the set, and
		/// then the protocol can write its own data in OnSave.
		/// </summary>
		private void SaveProtocolParameter()
		{
			ExerciseSet.Protocol = _protocol.Type;
			ExerciseSet.ProtocolParameter = _protocol.ParameterValue;
			_protocol.OnSave(ExerciseSet);
		}

		/// <summary>
		/// Saves every set whose notes changed. When dontSaveOurSet is true, the current set is
		/// skipped. When the current set is saved, SaveComparisonToSet decides the flag passed to
		/// SaveWithRefreshedData, and dontSaveOurSet is then set to true so the final block does
		/// not save it again. If the current set had no note changes and may be saved, it is saved
		/// only when SaveComparisonToSet returns true. The changed-set tracking is always reset at
		/// the end.
		/// </summary>
		private async Task SaveWorkoutNotes(bool dontSaveOurSet)
		{
			var changedNoteSets = NotesViewModel.GetChangedNoteSets();
			if (changedNoteSets.Any())
			{
				foreach (ExerciseSet exerciseSet in changedNoteSets)
				{
					var isOurSet = false;
					var ourSetIsNew = false;

					if (exerciseSet == ExerciseSet)
					{
						if (dontSaveOurSet)
						{
							continue;
						}
						isOurSet = true;
					}

					if (isOurSet)
					{
						var applesToApples = SharedViewModelUtils.SaveComparisonToSet(this);
						if (applesToApples)
						{
							ourSetIsNew = true;
						}
					}

					await exerciseSet.SaveWithRefreshedData(ourSetIsNew, _eventAggregator, _dataService).ConfigureAwait(true);

					if (isOurSet)
					{
						dontSaveOurSet = true;
					}
				}

			}

			if (!dontSaveOurSet)
			{
				var applesToApples = SharedViewModelUtils.SaveComparisonToSet(this);

				if (applesToApples)
				{
					await ExerciseSet.SaveWithRefreshedData(true, _eventAggregator, _dataService).ConfigureAwait(true);
				}
			}

			NotesViewModel.ResetChangedSets();
		}

		public IEnumerable<ExerciseSet> PastExerciseSets
		{
			get
			{
				return _pastExerciseSets;
			}
			set
			{
				SetProperty(ref _pastExerciseSets, value);
			}
		}

		public bool DifferencesVisible => ExerciseState != null && ExerciseState.AreDifferencesVisible();

		public DelegateCommand<ExerciseSet> SelectPastExerciseSetCommand { get; set; }

		public DelegateCommand<ExerciseSet> ScrollSetIntoViewCommand { get; set; }

		/// <summary>
		/// Requires a protocol. The protocol is told the set started before ExerciseStarted is
		/// published.
		/// </summary>
		public void ExerciseSetStarted()
		{
			_protocol.OnSetStarted();
			PublishEvent<ExerciseStarted>();
		}

		/// <summary>
		/// The notes, including the current set's, are saved before NextAfterExercise is published,
		/// so listeners see the saved data.
		/// </summary>
		public async void TransitionNext()
		{
			await SaveWorkoutNotes(false).ConfigureAwait(true);
			_eventAggregator.GetEvent<NextAfterExercise>().Publish();
		}

		public async void GoBackWhileSavingCurrentSet()
		{
			await SaveWorkoutNotes(false).ConfigureAwait(true);
			_eventAggregator.GetEvent<BackFromExercise>().Publish();
		}

		/// <summary>
		/// The first switch raises a change on this view model under the same property name for the
		/// listed metrics, and routes LatestTimeSpan into graph slot 0. The second switch updates
		/// the display values and visibility flags. A property that appears in both switches gets
		/// both treatments.
		/// </summary>
		private void ExerciseMetricsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(IExerciseMetrics.Force):
				case nameof(IExerciseMetrics.Intensity):
				case nameof(IExerciseMetrics.Max):
				case nameof(IExerciseMetrics.ElapsedSeconds):
				case nameof(IExerciseMetrics.RawOutput):
					RaisePropertyChanged(e.PropertyName);
					break;
				case nameof(IExerciseMetrics.LatestTimeSpan):
					SetGraphTimeSpan(0, ExerciseMetrics.LatestTimeSpan);
					break;
			}

			switch (e.PropertyName)
			{
				case nameof(IExerciseMetrics.Max):
					HandleMaxChanged(ExerciseMetrics.Max);
					break;
				case nameof(IExerciseMetrics.Intensity):
					HandleIntensityChanged(ExerciseMetrics.Intensity);
					break;
				case nameof(IExerciseMetrics.RawOutput):
					HandleOutputUpdated();
					break;
				case nameof(IExerciseMetrics.ElapsedSeconds):
					HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));
					break;
				case nameof(IExerciseMetrics.Force):
				case nameof(IExerciseMetrics.Active):
					RaisePropertyChanged(nameof(ForceVisible));
					UpdateResetVisible();
					break;
				// Once the metrics report their own speed, the manual speed controls are hidden.
				// They are not shown again here when HasSpeed becomes false.
				case nameof(IExerciseMetrics.HasSpeed):
					if (ExerciseMetrics.HasSpeed)
					{
						AdjustSpeedVisible = false;
					}
					break;
				case nameof(IExerciseMetrics.Speed):
					if (ExerciseMetrics.HasSpeed)
					{
						// A metrics speed of 3.5 is stored as 35. The stored speed is an int, and
						// the product is converted to it.
						Speed = ExerciseMetrics.Speed * 10;
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The collection is created lazily with two zeroed slots, so timeSpanIndex must be 0 or 1.
		/// </summary>
		private void SetGraphTimeSpan(int timeSpanIndex, TimeSpan value)
		{
			if (LatestTimeSpan == null)
			{
				LatestTimeSpan = new ObservableCollection<TimeSpan>
				{
					TimeSpan.FromTicks(0),
					TimeSpan.FromTicks(0)
				};
			}
			LatestTimeSpan[timeSpanIndex] = value;
		}

		/// <summary>
		/// Choosing a past set replaces the comparison and rebuilds the ghost graphs and
		/// previous-set values. The protocol is refreshed through UpdateEstimatedParameterValue.
		/// </summary>
		private void SelectPastExerciseSet(ExerciseSet set)
		{
			LastApplesToApplesExerciseSet = set;
			PreparePreviousSetVariables();
		}

		public bool NotesBoxVisible
		{
			get
			{
				return _notesBoxVisible;
			}
			set
			{
				SetProperty(ref _notesBoxVisible, value);
				ShowEditNotesCommand.RaiseCanExecuteChanged();
			}
		}

		public DelegateCommand<string> AdjustSpeedCommand { get; set; }

		public bool SpeedVisible
		{
			get
			{
				return _speedVisible;
			}
			set
			{
				SetProperty(ref _speedVisible, value);
			}
		}

		public bool AdjustSpeedVisible
		{
			get
			{
				return _adjustSpeedVisible;
			}
			set
			{
				SetProperty(ref _adjustSpeedVisible, value);
			}
		}

		/// <summary>
		/// The setter also rebuilds the displayed speed string and re-evaluates AdjustSpeedCommand
		/// on the dispatcher. A negative value acts as "no speed", as AdjustSpeed shows.
		/// </summary>
		private int Speed
		{
			get
			{
				return _speed;
			}
			set
			{
				SetProperty(ref _speed, value);
				SetValues.DisplayedSpeed = BuildDisplayedSpeed();
				if (AdjustSpeedCommand != null)
				{
					new Action(AdjustSpeedCommand.RaiseCanExecuteChanged).RunOnDispatcherAsync(false);
				}
			}
		}

		/// <summary>
		/// In the summary state, the saved set's own displayed speed is shown. Before
		/// SetupStartingState runs, ExerciseState and SummaryState are both null, so
		/// IsntSummaryState returns false and the set's stored text is used.
		/// </summary>
		private string BuildDisplayedSpeed()
		{
			return IsntSummaryState() ? _speed.ToDisplayedSpeed() : ExerciseSet.DisplayedSpeed;
		}

		public DelegateCommand<ExerciseSet> ShowEditNotesCommand { get; set; }

		public ObservableCollection<TimeSpanDataPoint> GhostCarForcePoints
		{
			get
			{
				return _ghostCarForcePoints;
			}
			private set
			{
				SetProperty(ref _ghostCarForcePoints, value);
			}
		}

		public ObservableCollection<TimeSpanDataPoint> GhostCarOutputPoints
		{
			get
			{
				return _ghostCarOutputPoints;
			}
			private set
			{
				SetProperty(ref _ghostCarOutputPoints, value);
			}
		}

		public ObservableCollection<TimeSpanDataPoint> OutputGraphPoints
		{
			get
			{
				return _outputGraphPoints;
			}
			private set
			{
				SetProperty(ref _outputGraphPoints, value);
			}
		}

		public ObservableCollection<double> CumulativeOutputs
		{
			get
			{
				return _cumulativeOutputs;
			}
			set
			{
				SetProperty(ref _cumulativeOutputs, value);
			}
		}

		public ObservableCollection<double> GraphMax
		{
			get
			{
				return _graphMax;
			}
			set
			{
				SetProperty(ref _graphMax, value);
			}
		}

		/// <summary>
		/// The returned handler first records the point's value in the given CumulativeOutputs
		/// slot, then calls the wrapped handler if one was given.
		/// </summary>
		private Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> MakePointsAddedHandler(int cumulativeIndex, Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> handler)
		{
			return (p, c) =>
			{
				SetCumulativeOutput(cumulativeIndex, p.Value);
				handler?.Invoke(p, c);
			};
		}

		/// <summary>
		/// The parameter must parse as an int, otherwise int.Parse throws. Lowering is refused
		/// while no speed is set, and the result must stay below 1000. For example, speed 995 with
		/// +10 is refused.
		/// </summary>
		private bool CanAdjustSpeed(string param)
		{
			int val = int.Parse(param);
			if (Speed < 0 && val < 0)
			{
				return false;
			}
			return Speed + val < 1000;
		}

		/// <summary>
		/// Walks through the "no speed" value -1. From -1, any increase gives 0. From 0, any
		/// decrease gives -1. A positive speed lowered to zero or below stops at 0, so speed 5 with
		/// -10 gives 0. Every other case simply adds the step.
		/// </summary>
		private void AdjustSpeed(string param)
		{
			var paramInt = int.Parse(param);
			if (Speed < 0 && paramInt > 0) Speed = 0;
			else if (Speed == 0 && paramInt < 0) Speed = -1;
			else if (Speed > 0 && Speed + paramInt <= 0) Speed = 0;
			else Speed += paramInt;
		}

		/// <summary>
		/// Stops accumulating and resets the statistics, then copies the reset values into the
		/// display so stale numbers from the abandoned set disappear.
		/// </summary>
		public void ClearExerciseSetDetails()
		{
			ExerciseMetrics.StopAccumulating();
			ExerciseMetrics.ResetStatistics();
			HandleMaxChanged(ExerciseMetrics.Max);
			HandleOutputUpdated();
			HandleIntensityChanged(ExerciseMetrics.Intensity);
			HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));
		}

		public event EventHandler OnSetStarted;

		public void Start()
		{
			ExerciseState.StartExercise();
		}

		/// <summary>
		/// The protocol decides whether the set beat the comparison, and that chooses which
		/// preloaded sound plays.
		/// </summary>
		public void PlayAfterSetSound()
		{
			SoundPlayer soundPlayer = IsSetBetter() ? _betterPlayer : _worsePlayer;
			PlaySound(soundPlayer);
		}

		/// <summary>
		/// No sound plays when the machine options mute sounds.
		/// </summary>
		public void PlaySound(SoundPlayer soundPlayer)
		{
			if (!Options.MuteSounds)
			{
				soundPlayer.Play();
			}
		}

		public bool IsntSummaryState()
		{
			return ExerciseState != SummaryState;
		}

		private bool IsSetBetter()
		{
			return Protocol.IsSetBetter();
		}

		public void ReportError(Exception exception)
		{
			NotifyExceptionAction?.Invoke("Error Happened During Exercise", exception);
		}

		/// <summary>
		/// The collection is created lazily with three zeroed slots. Slot 0 receives live output
		/// and slot 1 the previous set's output.
		/// </summary>
		public void SetCumulativeOutput(int cumulativeIndex, double value)
		{
			if (CumulativeOutputs == null)
			{
				CumulativeOutputs = new ObservableCollection<double>
				{
					0,
					0,
					0
				};
			}
			CumulativeOutputs[cumulativeIndex] = value;
		}

		/// <summary>
		/// Rebuilds the protocol from the saved set and then marks it started, so the summary can
		/// show the set as if it had run.
		/// </summary>
		public void SetupProtocolFromSummary()
		{
			SetupProtocolFromSet();
			_protocol.OnSetStarted();
		}

		/// <summary>
		/// Unlike protocol selection, this passes the set's stored motion-controller flag and
		/// restores the stored parameter after OnSelected.
		/// </summary>
		private void SetupProtocolFromSet()
		{
			Protocol = MakeProtocol(ExerciseSet.Protocol, ExerciseSet.MotionControllerEnabled);
			Protocol.OnSelected();
			Protocol.UpdateParameterFromSet(ExerciseSet);
		}

		/// <summary>
		/// The collection is created lazily with two zeroed slots, so maxIndex must be 0 or 1.
		/// </summary>
		public void SetGraphMax(int maxIndex, double maxValue)
		{
			if (GraphMax == null)
			{
				GraphMax = new ObservableCollection<double>
				{
					0,
					0
				};
			}
			GraphMax[maxIndex] = maxValue;
		}

		/// <summary>
		/// Explicit interface implementation so the state objects can raise change notifications
		/// through the protected base method.
		/// </summary>
		void IExerciseViewModel.RaisePropertyChanged(string propertyName)
		{
			base.RaisePropertyChanged(propertyName);
		}

		public void UpdateDifferenceVisible()
		{
			RaisePropertyChanged(nameof(DifferencesVisible));
		}

		/// <summary>
		/// Shown only when allowed, metrics exist, force is positive and the load cell is
		/// calibrated. It is re-evaluated on force, active and calibration changes.
		/// </summary>
		public void UpdateResetVisible()
		{
			ResetVisible = ResetCanBeVisible && ExerciseMetrics != null && ExerciseMetrics.Force > 0 && LoadCellState.IsCalibrated;
		}
		public DelegateCommand TareCommand { get; set; }

		public bool ResetVisible
		{
			get
			{
				return _resetVisible;
			}
			set
			{
				SetProperty(ref _resetVisible, value);
			}
		}
		public bool ResetCanBeVisible { get; set; }

		public void OnStop()
		{
			PublishEvent<ExerciseFinished>();
		}

		/// <summary>
		/// The collected statistics are discarded before ExerciseCancelled is published.
		/// </summary>
		public void OnCancel()
		{
			ClearExerciseSetDetails();
			PublishEvent<ExerciseCancelled>();
		}

		public void PublishEvent<TEvent>() where TEvent : PubSubEvent, new()
		{
			_eventAggregator.GetEvent<TEvent>().Publish();
		}

		public bool ToggleMaxSubsetVisible
		{
			get
			{
				return _toggleMaxSubsetVisible;
			}
			set
			{
				SetProperty(ref _toggleMaxSubsetVisible, value);
			}
		}

		public bool ProtocolTableVisible { get; set; }

		public string WindowTitle { get; set; }


		private ObservableCollection<TimeSpan> _latestTimeSpan;
		private bool _startVisible;
		private bool _stopVisible;
		private bool _finishVisible;
		private bool _backVisible;
		private bool _adjustParameterVisible;
		private IExerciseMetrics _exerciseMetrics;
		private ExerciseSet _lastApplesToApplesExerciseSet;
		private IEnumerable<ExerciseSet> _pastExerciseSets;
		private bool _cancelVisible;
		private bool _notesBoxVisible;
		private int _speed;
		private bool _speedVisible;
		private bool _adjustSpeedVisible;
		private readonly SoundPlayer _betterPlayer;
		private readonly SoundPlayer _worsePlayer;
		private ObservableCollection<TimeSpanDataPoint> _ghostCarForcePoints;
		private ObservableCollection<TimeSpanDataPoint> _ghostCarOutputPoints;

		private ObservableCollection<TimeSpanDataPoint> _outputGraphPoints;
		private Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> _outputPointsAfterAddAction;
		private ObservableCollection<double> _cumulativeOutputs;
		private ObservableCollection<double> _graphMax;
		private bool _resetVisible;
		private readonly IExerciseSetDataService _dataService;
		private readonly ExerciseType _selectedExercise;
		private bool _toggleMaxSubsetVisible;
		private Action<string, Exception> _notifyExceptionAction;
		private NotesScreenViewModel _notesViewModel;
		private ExerciseSet _exerciseSet;
		private readonly string _startingState;
		private GraphParameters _graphParams;
		private ExerciseValues _setValues;
		private bool _canEndRoutine;
		private ILoadCellState _loadCellState;

		/// <summary>
		/// The setter moves the PropertyChanged subscription from the old load cell state to the
		/// new one, so only one is observed at a time.
		/// </summary>
		private ILoadCellState LoadCellState
		{
			get
			{
				return _loadCellState;
			}
			set
			{
				if (_loadCellState != null)
				{
					_loadCellState.PropertyChanged -= LoadCellStatePropertyChanged;
				}

				SetProperty(ref _loadCellState, value);

				if (_loadCellState != null)
				{
					_loadCellState.PropertyChanged += LoadCellStatePropertyChanged;
				}
			}
		}

		private IRetrieveLocationData LocationDataRetriever { get; }

		/// <summary>
		/// Every load cell change re-evaluates StartCommand, queued on the dispatcher, since its
		/// CanExecute reads IsReady and IsCalibrated. Calibration changes also refresh the
		/// calibration panel and the reset visibility.
		/// </summary>
		private void LoadCellStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (StartCommand != null)
			{
				new Action(StartCommand.RaiseCanExecuteChanged).RunOnDispatcherAsync(false);
			}
			switch (e.PropertyName)
			{
				case nameof(LoadCellState.IsCalibrated):
					RaisePropertyChanged(nameof(CalibrationVisible));
					UpdateResetVisible();
					break;
			}
		}


		public bool CanSelectProtocol => StartVisible;

		public IExerciseState BeforeState { get; private set; }
		public IExerciseState DuringState { get; private set; }
		public IExerciseState AfterState { get; private set; }
		public IExerciseState SummaryState { get; set; }

		public DelegateCommand<ProtocolType?> SelectProtocolCommand { get; set; }
		public DelegateCommand EndRoutineCommand { get; set; }

		public bool IsInroad => Protocol?.Type == ProtocolType.Inroad;
		public bool IsCountdown => Protocol?.Type == ProtocolType.Countdown;
		public bool IsTimeTrial => Protocol?.Type == ProtocolType.TimeTrial;

		public string NextLabel => Session.NextLabel;

		public string BackLabel => Session.BackLabel;

		public event EventHandler<ExerciseSetEventArgs> ScrollSetIntoView;

		private AutomaticInroadViewModel _concentricInroadViewModel;
		private AutomaticInroadViewModel _eccentricInroadViewModel;

		public AutomaticInroadViewModel ConcentricInroadViewModel
		{
			get
			{
				return _concentricInroadViewModel;
			}
			private set
			{
				SetProperty(ref _concentricInroadViewModel, value);
			}
		}

		public AutomaticInroadViewModel EccentricInroadViewModel
		{
			get
			{
				return _eccentricInroadViewModel;
			}
			private set
			{
				SetProperty(ref _eccentricInroadViewModel, value);
			}
		}

		/// <summary>
		/// The current set's notes are left out, but other sets' changed notes are saved before
		/// BackFromExercise is published.
		/// </summary>
		public async void GoBackWithoutSavingCurrentSet()
		{
			await SaveWorkoutNotes(true);
			_eventAggregator.GetEvent<BackFromExercise>().Publish();
		}

		private bool _forceCanBeVisible;
		/// <summary>
		/// The change callback also raises ForceVisible, which depends on this flag.
		/// </summary>
		public bool ForceCanBeVisible
		{
			get
			{
				return _forceCanBeVisible;
			}
			set
			{
				SetProperty(ref _forceCanBeVisible, value, () => RaisePropertyChanged(nameof(ForceVisible)));
			}
		}
	}
}
