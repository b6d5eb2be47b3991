/*
 * Runs one exercise set on a motorized force machine as a WPF view model, tying hardware state
 * objects, force metrics and a motor event stream to bindable values, graphs, buttons and
 * commands. The constructor builds commands and sound players, then starts an asynchronous load of
 * older sets. When that load finishes, it sets up the comparison set, the protocol, the output
 * graph and the Before/During/After/Summary state objects, and applies the starting state. Metric
 * and hardware property changes arrive through shared handlers that update SetValues and the graph
 * collections, and can end a running set. Movement modes and protocols are swappable objects whose
 * hooks run around start, stop, cancel and save. Saving copies metrics, serialized events and
 * rep-scheme data into the ExerciseSet before persisting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Data.Services;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.AutomaticInroad;
using Galroza.Screens.ExerciseScreen.Calibration.Auto;
using Galroza.Screens.ExerciseScreen.Comparison;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.Tutorial;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;
using Galroza.Screens.Notes;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Services.ForceCell.Util;
using Galroza.Services.GameController;
using Galroza.Services.Session;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf;
using Galroza.Util.Wpf.Extensions;
using Galroza.Utils.Exercise;
    using global::Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BindableBase = Prism.Mvvm.BindableBase;
using Galroza.Data.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Point = System.Windows.Point;

namespace Galroza.Screens.ExerciseScreen.ViewModel
{
    /// <summary>
    /// Implements IMovementModeCompatible and IProtocolSetupCompatible so movement modes, protocols
    /// and the protocol setup view can receive this object as their host. Some of those interface
    /// members are explicit implementations further down that forward to private methods.
    /// </summary>
    public class MotorControlExerciseViewModel : BindableBase, IDisposable, IExerciseViewModel, IMovementModeCompatible, IProtocolSetupCompatible
    {
                /// <summary>
                /// Stops the motor through MotorHandler. MotorHandler also raises the
                /// moving-message events that show and hide the moving box on the metronome view
                /// model.
                /// </summary>
                public DelegateCommand CancelMovementCommand { get; }

        /// <summary>
        /// Pulls the next page of older sets into DataLoader. The null check makes the command do
        /// nothing if DataLoader has been set to null.
        /// </summary>
        public ICommand LoadMoreCommand { get; }

        #region Constructor

        /// <summary>
        /// Lets the active movement mode choose between a simple tare of the metrics and the full
        /// calibration flow. With no movement mode, the null-coalescing default of false opens
        /// calibration.
        /// </summary>
        private void PerformTareAction()
        {
            if(MovementMode?.TareInsteadOfCalibrate ?? false)
                ExerciseMetrics?.Tare();
            else
                CalibrateCommand.Execute();
        }

        private Checklist _checklist;
        private ProtocolSetupViewModel _protocolSetupViewModel;

        /// <summary>
        /// Order matters in here. ExerciseMetrics is assigned before its sign convention and
        /// statistics are touched, and the inroad view models need ExerciseMetrics.TimeSpanData.
        /// LoadPastSets runs last because its continuation creates the exercise states. Since
        /// LoadPastSets is async void, the constructor returns while ExerciseState, NotesViewModel
        /// and Protocol may still be null.
        /// </summary>
        public MotorControlExerciseViewModel(
            IEventAggregator eventAggregator,
            Session session,
            MachineOptions options,
            Action< string, Exception > notifyExceptionAction,
            IExerciseMetrics exerciseMetrics,
            ExerciseSet exerciseSet,
            string startingState,
            ILoadCellState loadCellState,
            IMotorControllerState motorControllerStateMachine,
            IControllerWrapperEvents controllerEvents,
            RangeOfMotion machineConstraints,
            MotorControllerValues motorControllerValues,
            IEventStreamAccumulatorControl accumulator,
            IRetrieveLocationData locationDataRetriever,
            MotorHandler motorHandler,
            IPositionSource positionSource,
            IForceSource forceSource)
        {
            GraphParams = new GraphParameters();
            
            // White is the normal number colour and lime green is the colour for better values.
            // ExerciseValues decides which one applies.
            SetValues = new ExerciseValues
            {
                NormalForegroundBrush = new SolidColorBrush(Colors.White),
                BetterForegroundBrush = new SolidColorBrush(Colors.LimeGreen)
            };

            // The factory holds a reference to this view model, so the modes it builds can call
            // back into it.
            MovementModeFactory = new MovementModeFactory(this);

            _eventAggregator = eventAggregator;
            Session = session;
            Options = options;
            // Sets are persisted through the session's exercise-set service, both when a finished
            // set is saved and when notes are saved.
            _dataService = session.ExerciseSetService;

            ExerciseMetrics = exerciseMetrics;
            PositionSource = positionSource;
            ForceSource = forceSource;
            // Copies the exercise configuration's PositiveIsConcentric flag into the metrics, so
            // that direction-based values follow this exercise's sign convention.
            ExerciseMetrics.PositiveIsConcentric = exerciseSet.ExerciseConfiguration.PositiveIsConcentric;
            LoadCellState = loadCellState;
            MotorControllerState = motorControllerStateMachine;
            MachineConstraints = machineConstraints;
            _exerciseSet = exerciseSet;
            _startingState = startingState;
            ControllerEvents = controllerEvents;
            RomService = session.RangeOfMotionService;

            // Pages through past sets of the same exercise configuration, 20 per page. The filter
            // keeps only sets that SharedViewModelUtils treats as older than the current set.
            // LoadPastSets at the end of the constructor requests the first page.
            DataLoader = new DataLoader<ExerciseSet>(session.ExerciseSetService.PagerForExercise(ExerciseSet.ExerciseConfiguration), 20,
                                                     s => SharedViewModelUtils.OnlyOlderThanCurrentSet(s, ExerciseSet));
            
            LoadMoreCommand = new DelegateCommand(async () =>
                                                  {
                                                      if(DataLoader != null)
                                                        await DataLoader.LoadMore();
                                                  });

            


            // Held in a readonly field, so ExerciseName stays tied to the exercise captured at
            // construction even if ExerciseSet is reassigned later.
            _selectedExercise = ExerciseSet.Exercise;

            RaisePropertyChanged("ExerciseName");

            // The checklist and its command must exist before FillChecklist runs below, and before
            // any UpdateChecklist call reaches the dispatcher.
            CreateChecklist();

            // Selecting a set points the notes view at it and raises ScrollSetIntoView so the view
            // can scroll to it. NotesViewModel is only created in OnPastSetsLoaded, so this
            // command depends on the past-set load having finished.
            ScrollSetIntoViewCommand = new DelegateCommand<ExerciseSet>(set =>
                                                                        {
                                                                            NotesViewModel.SelectedSet = set;
                                                                            ScrollSetIntoView.RaiseEvent(this, new ExerciseSetEventArgs(set));
                                                                        });

            // CanExecute reads CanEndRoutine, and that property's setter re-raises this command's
            // CanExecuteChanged.
            EndRoutineCommand = new DelegateCommand(() => { _eventAggregator.GetEvent<EndedRoutine>().Publish(); },
                                                    () => CanEndRoutine);

            SkipExerciseCommand = new DelegateCommand(() => { _eventAggregator.GetEvent<NextAfterExercise>().Publish(); });

            NotifyExceptionAction = notifyExceptionAction;

            // Resets the current-set slots. Graph time span 0 returns to zero and the statistics
            // are cleared. The Handle calls then push max, intensity, output and elapsed time into
            // SetValues, so the display starts from the reset metrics.
            SetGraphTimeSpan(0, TimeSpan.FromTicks(0));

            ExerciseMetrics.ResetStatistics();
            
            HandleMaxChanged(ExerciseMetrics.Max);
            HandleIntensityChanged(ExerciseMetrics.Intensity);
            HandleOutputUpdated();

            HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));
            
            TareCommand = new DelegateCommand(PerformTareAction);
            // The string parameter is a signed step such as "5" or "-5". CanAdjustSpeed and
            // AdjustSpeed parse it with int.Parse, so a non-numeric parameter throws.
            AdjustSpeedCommand = new DelegateCommand<string>(AdjustSpeed, CanAdjustSpeed);
            GraphParams.NumPaddingColumns = 1;
            GraphParams.NumPaddingColumnsSmall = 2;

            SelectPastExerciseSetCommand = new DelegateCommand<ExerciseSet>(SelectPastExerciseSet);
            // Marks the chosen set, shows the notes box, then loads enough past sets for the notes
            // view. CanExecute is false while the box is open, and the NotesBoxVisible setter
            // re-raises it.
            ShowEditNotesCommand = new DelegateCommand<ExerciseSet>(async set =>
                                                                     {
                                                                         NotesViewModel.SelectedSet = set;
                                                                         NotesBoxVisible = true;
                                                                         await NotesViewModel.LoadEnoughSets();
                                                                     },
                                                                     set => !NotesBoxVisible);

            // The three sound files come from the Media folder under the application path.
            // LoadAsync starts loading without blocking construction, and PlaySound plays them
            // later unless sounds are muted.
            _betterPlayer = new System.Media.SoundPlayer(Galroza.Services.FilePaths.Paths.ApplicationPath + @"\Media\Finish.wav");
            _betterPlayer.LoadAsync();

            _worsePlayer = new System.Media.SoundPlayer(Galroza.Services.FilePaths.Paths.ApplicationPath + @"\Media\FinishUnder.wav");
            _worsePlayer.LoadAsync();

            _repBeginPlayer = new System.Media.SoundPlayer(Galroza.Services.FilePaths.Paths.ApplicationPath + @"\Media\RepBegin.wav");
            _repBeginPlayer.LoadAsync();
            
            MotorControllerValues = motorControllerValues;
            Accumulator = accumulator;
            LocationDataRetriever = locationDataRetriever;
            MotorHandler = motorHandler;
            // Both handlers forward to the moving box on the metronome view model. Dispose removes
            // these subscriptions.
            MotorHandler.MovingMessageShowing += MotorHandlerOnMovingMessageShowing;
            MotorHandler.MovingMessageHidden += MotorHandlerOnMovingMessageHidden;
            
            // Clears any events left in the accumulator before subscribing, so rep and stop
            // handling sees only events recorded from here on.
            Accumulator.Reset();
            Accumulator.OnEventData += AccumulatorOnEventData;

            // MovementMode is still null at this point, so only the hardware and calibration items
            // are added. Mode-specific items are added when a mode is chosen.
            FillChecklist(MovementMode);

            // Setting _inStartPreamble suppresses the compare-presets dialog from the moment Start
            // is pressed until Start or PreExerciseCountdownCancelled clears it. A hooked mode
            // runs its own pre-start work and is given Dispatcher_Countdown to call. Otherwise the
            // countdown is launched on the thread pool and posts its work back to the dispatcher.
            // The command is enabled only when both devices are ready, the motor can move, and a
            // mode exists and reports ready.
            StartCommand = new DelegateCommand(
                async () =>
                {
                    _inStartPreamble = true;
                    if ( MovementMode is IHookedMovementMode m )
                    {
                        await m.BeforeSetStarting( Dispatcher_Countdown );
                    }
                    else
                    {
                        await Task.Run(Dispatcher_Countdown);
                    }
                },
                () => LoadCellState.IsReady && MotorControllerState.IsReady && MotorControllerState.CanMove &&
                      (MovementMode?.IsReady() ?? false));

            // Each button forwards to the current exercise state object, which decides what stop,
            // finish, back and cancel mean in that phase. The predicates read visibility flags
            // whose setters re-raise them.
            StopCommand = new DelegateCommand( () => { ExerciseState.FinishExercise(); } );
            FinishCommand = new DelegateCommand( () => { ExerciseState.GoNext(); }, () => FinishVisible );
            BackCommand = new DelegateCommand( () => { ExerciseState.GoBack(); }, () => CanGoBack );
            CancelCommand = new DelegateCommand( () => { ExerciseState.CancelExercise(); }, () => CancelVisible );

            AddExerciseCommand = new DelegateCommand( () => { _eventAggregator.GetEvent<BeganEditingRoutine>().Publish(); } );

            // Setup the Metronome
            MetronomeViewModel = new MetronomeViewModel( this );

            // Passes this view model as the IProtocolSetupCompatible host, which gives the setup
            // view a way to replace the protocol through SetProtocol.
            ProtocolSetupViewModel = new ProtocolSetupViewModel(Protocol, this);

            // The parameter is a mode name, which OnMovementModeSelected hands to
            // MovementModeFactory.CreateMovementMode.
            ModeSelectedCommand = new DelegateCommand<string>(OnMovementModeSelected);

            CancelMovementCommand = new DelegateCommand(() =>
                                                        {
                                                            MotorHandler.StopTheMotor();
                                                        });

            // The inroad view models are created here, before SetupStartingState has run.
            InitInroadViewModels();

            // Cancelling calibration only hides its box. Opening it again through CalibrateCommand
            // also turns the initial instructions back on.
            CalibrationViewModel = new CalibrationViewModel(LoadCellState, MotorControllerState, _exerciseSet.ExerciseConfiguration, ExerciseMetrics, MachineConstraints);
            
            CalibrationViewModel.Cancelled += (sender, args) =>
                                       {
                                             CalibrationVisible = false;
                                       };

            CalibrateCommand = new DelegateCommand(() =>
                                                   {
                                                       CalibrationVisible = true;
                                                       CalibrationViewModel.InitialInstructionsVisible = true;
                                                   });

            ShowTutorialCommand = new DelegateCommand(() =>
                                                      {
                                                          TutorialVisible = true;
                                                      });
            // The tutorial is prepared for each mode in InitializeMovementMode and hidden whenever
            // the MovementMode setter runs.
            TutorialViewModel = new MachineSetupTutorialViewModel();
            TutorialViewModel.Cancelled += (sender, args) =>
                                           {
                                               TutorialVisible = false;
            };

            // Starts the first page load without awaiting it. The rest of the setup happens in
            // OnPastSetsLoaded once that page arrives.
            LoadPastSets();
        }

        private void MotorHandlerOnMovingMessageHidden(object sender, EventArgs eventArgs)
        {
           HideMovingBox();
        }

        /// <summary>
        /// Unpacks the tuple payload into the reason text and the warning flag for the moving box.
        /// </summary>
        private void MotorHandlerOnMovingMessageShowing(object sender, (string reason, bool warning) e)
        {
             var (reason, hasWarning) = e;
             ShowMovingBox(reason, hasWarning);
        }

        /// <summary>
        /// Builds one inroad view model per direction over the same TimeSpanData. Each model's
        /// AllSetMax is copied into SetValues through its property-change handler.
        /// </summary>
        private void InitInroadViewModels()
        {
            ConcentricInroadViewModel = new AutomaticInroadViewModel(
                ExerciseMetrics.TimeSpanData,
                Direction.Concentric);

            ConcentricInroadViewModel.PropertyChanged += ConcentricInroadViewModelOnPropertyChanged;

            EccentricInroadViewModel = new AutomaticInroadViewModel(
                ExerciseMetrics.TimeSpanData,
                Direction.Eccentric);

            EccentricInroadViewModel.PropertyChanged += EccentricInroadViewModelOnPropertyChanged;

            // The inroad models are stopped when ExerciseState equals SummaryState. This runs
            // during construction, before SetupStartingState assigns either property, so both are
            // still null, compare equal, and both models are stopped here.
            if ( !IsntSummaryState() )
            {
                ConcentricInroadViewModel.OnStop();
                EccentricInroadViewModel.OnStop();
            }
        }

        /// <summary>
        /// Copies the eccentric model's AllSetMax into SetValues.EccentricMax whenever that
        /// property changes. Changes to any other property are ignored. The concentric handler
        /// below works the same way.
        /// </summary>
        private void EccentricInroadViewModelOnPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if ( e.PropertyName == nameof( EccentricInroadViewModel.AllSetMax ) )
            {
                SetValues.EccentricMax = EccentricInroadViewModel.AllSetMax;
            }
        }

        private void ConcentricInroadViewModelOnPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if ( e.PropertyName == nameof(ConcentricInroadViewModel.AllSetMax) )
            {
                SetValues.ConcentricMax = ConcentricInroadViewModel.AllSetMax;
            }
        }
        #endregion

        #region ProtocolSetupViewModel

        public ProtocolSetupViewModel ProtocolSetupViewModel
        {
            get => _protocolSetupViewModel;
            set => SetProperty(ref _protocolSetupViewModel, value);
        }

        #endregion

        public DelegateCommand AddExerciseCommand { get; set; }

        /// <summary>
        /// Initializes the new mode before assigning it. By the time the MovementMode setter
        /// disposes the old mode and refreshes speed and direction, the new mode already has its
        /// checklist items, and its device values too if the controller was ready.
        /// </summary>
        private void OnMovementModeSelected(string obj)
        {
            var mode = MovementModeFactory.CreateMovementMode(obj);
            InitializeMovementMode(mode, ExerciseSet);
            MovementMode = mode;
        }

        /// <summary>
        /// setProtocolFromSet is passed straight to the mode and is true only when the user accepts
        /// a past set's presets. Device-related values are loaded only while the motor controller
        /// is ready. The checklist and tutorial are prepared either way.
        /// </summary>
        private void InitializeMovementMode(IMovementMode mode, ExerciseSet set, bool setProtocolFromSet = false)
        {
            if (MotorControllerState.IsReady)
            {
                mode.InitDeviceRelatedValues(set, setProtocolFromSet);
                ShowTutorialCommand.RaiseCanExecuteChanged();
            }

            FillChecklist(mode);
            TutorialViewModel.PrepareToShowForExercise(set.ExerciseConfiguration, mode);
        }

        #region Checklist

        /// <summary>
        /// ChecklistCommand runs whatever action the checklist currently exposes as ThingToDo, and
        /// is disabled while ThingToDo is null.
        /// </summary>
        private void CreateChecklist()
        {
            Checklist = new Checklist();

            ChecklistCommand = new DelegateCommand(() => { Checklist.ThingToDo?.Invoke(); }, () => Checklist.ThingToDo != null);
        }

        /// <summary>
        /// Rebuilds the checklist from scratch: the hardware connection item first, then force
        /// calibration, then any items the mode adds. The hardware item's action publishes
        /// ShowHardwareBox, and the calibration item's action opens the calibration box.
        /// </summary>
        private void FillChecklist(IMovementMode mode)
        {
            Checklist.Reset();

            var hardwareChecklistItem = new ChecklistItem("Connect to Hardware",
                                                          () => MotorControllerState.IsReady && LoadCellState.IsReady,
                                                          true,
                                                          () => { _eventAggregator.GetEvent<ShowHardwareBox>().Publish(); });
            Checklist.AddItem(hardwareChecklistItem);

            var calibrateChecklistItem = new ChecklistItem("Calibrate Force",
                                                           () => LoadCellState.IsCalibrated,
                                                           false,
                                                           () => CalibrationVisible = true);
            Checklist.AddItem(calibrateChecklistItem);

            mode?.AddChecklistItems(Checklist);

            UpdateChecklist();
        }

        /// <summary>
        /// Posts the refresh to the dispatcher so bindings are raised there whatever thread called.
        /// StartActuallyVisible is raised too because it depends on Checklist.IsReady.
        /// </summary>
        public void UpdateChecklist()
        {
            ActionExtensions.RunOnDispatcherAsync(() =>
                                                   {
                                                       Checklist.UpdateProperties();
                                                       RaisePropertyChanged(nameof(StartActuallyVisible));

                                                       ChecklistCommand.RaiseCanExecuteChanged();
                                                   }
            );
        }

        public DelegateCommand ChecklistCommand
        {
            get => _checklistCommand;
            private set => SetProperty(ref _checklistCommand, value);
        }

        public Checklist Checklist
        {
            get => _checklist;
            private set => SetProperty(ref _checklist, value);
        }

        #endregion

        #region Exercise Setup

        /// <summary>
        /// Speed-change events refresh the displayed speed in any state. Direction-change and stop
        /// events are handled only while the set is running.
        /// </summary>
        private void AccumulatorOnEventData(object sender, EventStreamData eventStreamData)
        {
            if (eventStreamData.Type == MotorControllerEventType.SpdChg)
                MotorSpeedChanged();

            if (ExerciseState is DuringExerciseState)
            {
                switch (eventStreamData.Type)
                {
                    case MotorControllerEventType.DirChg:
                        // The first direction change of a set only sets _firstRepDone, which Start
                        // resets. Each later direction change plays the rep-begin sound.
                        if (!_firstRepDone)
                            _firstRepDone = true;
                        else
                            PlaySound(_repBeginPlayer);
                        break;
                    case MotorControllerEventType.Stopped:
                        // A motor stop finishes the set in every mode except AutomaticMode. In
                        // AutomaticMode a stop event does not finish the set here.
                        if (!(MovementMode is AutomaticMode))
                            ExerciseState.FinishExercise();
                        break;
                }
            }
        }

        /// <summary>
        /// Raises MotorSpeed and recomputes the displayed speed text from the current mode and
        /// speed.
        /// </summary>
        private void MotorSpeedChanged()
        {
            RaisePropertyChanged(nameof(MotorSpeed));
            SetDisplayedSpeed();
        }

        /// <summary>
        /// Reads the device's speed through IGetSetSpeed. When Device is null, the null-conditional
        /// gives null and a zero speed is returned instead.
        /// </summary>
        public MovementSpeed MotorSpeed => ((IGetSetSpeed)MotorControllerState.Device)?.Speed ?? MovementSpeed.FromInchesPerSecond(0, 3);

        public DelegateCommand SkipExerciseCommand { get; set; }

        #endregion

        #region HardwareState

        /// <summary>
        /// Returns early until OnPastSetsLoaded has created the exercise states, because choosing a
        /// mode uses LastApplesToApplesExerciseSet from that load. OnPastSetsLoaded calls this
        /// itself if the controller is already ready. A mode is picked automatically only when none
        /// exists, from the current set with the comparison set as fallback.
        /// </summary>
        private void InitMotorControllerDeviceRelatedValues()
        {
            if (ExerciseState == null)
                return;

            
            if (MovementMode == null)
            {
                var mode = DetermineMovementMode(ExerciseSet, LastApplesToApplesExerciseSet);
                InitializeMovementMode(mode, ExerciseSet);
                MovementMode = mode;
            }
            UpdateChecklist();
        }

        private IMovementMode DetermineMovementMode(ExerciseSet set, ExerciseSet fallback)
        {
            return MovementModeFactory.GetMovementMode(set, fallback);
        }
        #endregion

        #region HardwareState

        private IMotorControllerState _motorControllerState;

        /// <summary>
        /// Moves the HardwareStatePropertyChanged subscription from the old state object to the new
        /// one, so only the current controller's changes reach this view model.
        /// </summary>
        public IMotorControllerState MotorControllerState
        {
            get => _motorControllerState;
            private set
            {
                if (_motorControllerState != null)
                    _motorControllerState.PropertyChanged -= HardwareStatePropertyChanged;

                SetProperty(ref _motorControllerState, value);

                if (_motorControllerState != null)
                    _motorControllerState.PropertyChanged += HardwareStatePropertyChanged;
            }
        }

        /// <summary>
        /// True when the range-of-motion service has at least one stored range of the given type
        /// for this exercise set.
        /// </summary>
        public bool HasExistingRanges(RangeType rangeType)
        {
            return Session.RangeOfMotionService.GetRangesOfMotion(ExerciseSet, rangeType).Count > 0;
        }

        /// <summary>
        /// Delegates to the range-of-motion service to get this set's stored ranges of the given
        /// type that match the start and end positions.
        /// </summary>
        public IReadOnlyList<RangeOfMotion2> MatchingRanges(RangeType rangeType, decimal startPosition, decimal endPosition)
        {
            return Session.RangeOfMotionService.GetRangesThatMatchRange(ExerciseSet, rangeType, startPosition, endPosition);
        }

        public RangeOfMotion MachineConstraints { get; }

        #endregion

        #region Buttons

        /// <summary>
        /// Skipping is offered only before a set starts (StartVisible) and only when the session is
        /// not on its last exercise. The StartVisible setter re-raises this property.
        /// </summary>
        public bool CanSkipExercise => !Session.OnLastExercise && StartVisible;
        public bool CanEndRoutine
        {
            get => _canEndRoutine;
            set
            {
                SetProperty(ref _canEndRoutine, value);
                EndRoutineCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CanGoBack => Session.IsBackVisible;
        public bool CanGoNext => Session.IsNextVisible;

        public DelegateCommand EndRoutineCommand { get; set; }

        public string NextLabel => Session.NextLabel;
        public string BackLabel => Session.BackLabel;

        #endregion

        #region Protocol

        private IProtocol _protocol;

        /// <summary>
        /// Disposes the outgoing protocol before storing the new one. It then passes the current
        /// comparison set to the new protocol through UpdateEstimatedParameterValue.
        /// </summary>
        public IProtocol Protocol
        {
            get => _protocol;
            set
            {
                DisposeProtocol(_protocol);
                SetProperty(ref _protocol, value);
                UpdateEstimatedParameterValue();
            }
        }

        #endregion

        #region GraphMode and Calculations

        private ExerciseValues _setValues;

        public ExerciseValues SetValues
        {
            get => _setValues;
            private set => SetProperty(ref _setValues, value);
        }

        private GraphParameters _graphParams;

        public GraphParameters GraphParams
        {
            get => _graphParams;
            set => SetProperty(ref _graphParams, value);
        }

        /// <summary>
        /// Awaits the first page of past sets and then finishes the setup in OnPastSetsLoaded. It
        /// is async void so the constructor can start it without waiting.
        /// </summary>
        private async void LoadPastSets()
        {
           await DataLoader.LoadMore();

           OnPastSetsLoaded();
        }

        /// <summary>
        /// Order matters here. The comparison set and protocol come first, then a notes view over
        /// DataLoader.Items that can page further through LoadMore, then the exercise states.
        /// Device-dependent mode setup runs last, and only if the controller was already ready
        /// before the states existed.
        /// </summary>
        private void OnPastSetsLoaded()
        {
            UpdateApplesToApplesSet();

            NotesViewModel = new NotesScreenViewModel(DataLoader.Items, LocationDataRetriever, DataLoader.LoadMore);
            NotesViewModel.Closing += NotesViewModelClosing;

            SetupStartingState(_startingState);

            if (MotorControllerState.IsReady)
                InitMotorControllerDeviceRelatedValues();
        }

        /// <summary>
        /// Hides the notes box and saves changed notes. When ExerciseSet.IsTransient() is true, the
        /// current set's own note edits are left out of the save.
        /// </summary>
        private async void NotesViewModelClosing(object sender, EventArgs e)
        {
            NotesBoxVisible = false;

            await SaveWorkoutNotes(ExerciseSet.IsTransient()).ConfigureAwait(true);
        }

        public NotesScreenViewModel NotesViewModel
        {
            get => _notesViewModel;
            private set => SetProperty(ref _notesViewModel, value);
        }

        public Action<string, Exception> NotifyExceptionAction
        {
            get => _notifyExceptionAction;
            private set => SetProperty(ref _notifyExceptionAction, value);
        }

        private readonly global::Prism.Events.IEventAggregator _eventAggregator;
        private Session _session;
        private MachineOptions _options;
        private readonly IExerciseSetDataService _dataService;
        /// <summary>
        /// Fixed at construction and used only for ExerciseName.
        /// </summary>
        private readonly ExerciseType _selectedExercise;
        private bool _startVisible;
        private bool _stopVisible;
        private bool _finishVisible;
        private bool _backVisible;
        private bool _adjustParameterVisible;
        private ObservableCollection<TimeSpan> _latestTimeSpan;
        private IExerciseMetrics _exerciseMetrics;
        private bool _canEndRoutine;
        private bool _cancelVisible;
        private bool _notesBoxVisible;
        /// <summary>
        /// Backing value for the speed buttons. Going by the code's own comments, a negative value
        /// is off and 0 means no preference.
        /// </summary>
        private int _speed;
        private bool _adjustSpeedVisible;
        private ExerciseSet _lastApplesToApplesExerciseSet;
        private readonly System.Media.SoundPlayer _betterPlayer;
        private readonly System.Media.SoundPlayer _worsePlayer;
        private ObservableCollection<TimeSpanDataPoint> _ghostCarForcePoints;
        private ObservableCollection<TimeSpanDataPoint> _ghostCarOutputPoints;
        private ObservableCollection<TimeSpanDataPoint> _outputGraphPoints;
        

        /// <summary>
        /// After-add action for output points. It writes the point's value into CumulativeOutputs
        /// slot 0 and then calls the protocol's OnPointGraphed.
        /// </summary>
        private Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> _outputPointsAfterAddAction;


        private ObservableCollection<double> _cumulativeOutputs;
        private ObservableCollection<double> _graphMax;
        private bool _resetVisible;
        private bool _toggleMaxSubsetVisible;
        private Action<string, Exception> _notifyExceptionAction;
        private NotesScreenViewModel _notesViewModel;
        private ExerciseSet _exerciseSet;
        private readonly string _startingState;
        private IControllerWrapperEvents _controllerEvents;
        private ILoadCellState _loadCellState;
        private bool _protocolTableVisible;
        private bool _canAddExercise;
        private MetronomeViewModel _metronomeViewModel;
        private IMovementMode _movementMode;
        private DelegateCommand _checklistCommand;

        private MovementModeFactory MovementModeFactory { get; }

        public DelegateCommand<string> ModeSelectedCommand { get; }

        private AutomaticInroadViewModel _concentricInroadViewModel;

        public AutomaticInroadViewModel ConcentricInroadViewModel
        {
            get => _concentricInroadViewModel;
            private set => SetProperty(ref _concentricInroadViewModel, value);
        }
        private AutomaticInroadViewModel _eccentricInroadViewModel;
        private ComparisonBoxViewModel _comparisonBoxViewModel;
        private bool _comparisonBoxVisible;
        private readonly System.Media.SoundPlayer _repBeginPlayer;

        /// <summary>
        /// False until the first direction change of the running set. Start resets it so that first
        /// change plays no sound.
        /// </summary>
        private bool _firstRepDone;
        private CalibrationViewModel _calibrationViewModel;
        private bool _calibrationVisible;
        /// <summary>
        /// True while OnSetStarted subscribers run the pre-set countdown. HandleEstopChanged checks
        /// it to cancel the countdown, and Start clears it.
        /// </summary>
        private bool _inPreExerciseCountdown;
        private IPositionSource _positionSource;
        private IForceSource _forceSource;

        public AutomaticInroadViewModel EccentricInroadViewModel
        {
            get => _eccentricInroadViewModel;
            private set => SetProperty(ref _eccentricInroadViewModel, value);
        }

        public ComparisonBoxViewModel ComparisonBoxViewModel
        {
            get => _comparisonBoxViewModel;
            set => SetProperty(ref _comparisonBoxViewModel, value);
        }

        public bool ComparisonBoxVisible
        {
            get => _comparisonBoxVisible;
            set => SetProperty(ref _comparisonBoxVisible, value);
        }

        /// <summary>
        /// Callback given to ComparisonBoxViewModel. Declining only closes the box. Accepting
        /// rebuilds the movement mode from the past set, with setProtocolFromSet true and no
        /// fallback, and rebuilds the protocol and its parameter from that same set.
        /// </summary>
        private void UserDecidedOnPresets(bool decision)
        {
            ComparisonBoxVisible = false;
            if (!decision) return;
            var mode = DetermineMovementMode(LastApplesToApplesExerciseSet, null);
            InitializeMovementMode(mode, LastApplesToApplesExerciseSet, true);
            MovementMode = mode;
            SetupProtocolFromSet(LastApplesToApplesExerciseSet);
        }

        public bool CalibrationVisible
        {
            get => _calibrationVisible;
            set => SetProperty(ref _calibrationVisible, value);
        }

        public CalibrationViewModel CalibrationViewModel
        {
            get => _calibrationViewModel;
            set => SetProperty( ref _calibrationViewModel, value);
        }

        public DelegateCommand CalibrateCommand { get; set; }
        /// <summary>
        /// Set by StartCommand and cleared by Start or PreExerciseCountdownCancelled. While it is
        /// true, ShouldAskToMatchPresets returns false.
        /// </summary>
        private bool _inStartPreamble;
        private DelegateCommand _showTutorialCommand;
        private bool _tutorialVisible;
        private MachineSetupTutorialViewModel _tutorialViewModel;
        private DataLoader<ExerciseSet> _dataLoader;
        private bool _forceCanBeVisible;

        public IPositionSource PositionSource
        {
            get => _positionSource;
            private set => SetProperty( ref _positionSource, value );
        }

        public IForceSource ForceSource
        {
            get => _forceSource;
            private set => SetProperty( ref _forceSource, value );
        }

        public DelegateCommand ShowTutorialCommand
        {
            get => _showTutorialCommand;
            set => SetProperty( ref _showTutorialCommand, value );
        }

        public bool TutorialVisible
        {
            get => _tutorialVisible;
            set => SetProperty( ref _tutorialVisible, value );
        }

        public MachineSetupTutorialViewModel TutorialViewModel
        {
            get => _tutorialViewModel;
            set => SetProperty( ref _tutorialViewModel, value );
        }

        #endregion

        #region ExerciseState

        public ExerciseSet ExerciseSet
        {
            get => _exerciseSet;
            set => SetProperty(ref _exerciseSet, value);
        }

        public IControllerWrapperEvents ControllerEvents { get; }

        public IRangeOfMotionDataService RomService { get; }

        /// <summary>
        /// The four state objects are created together in SetupStartingState. Until then they, and
        /// ExerciseState, are null.
        /// </summary>
        public IExerciseState BeforeState { get; private set; }
        public IExerciseState DuringState { get; private set; }
        public IExerciseState AfterState { get; private set; }
        public IExerciseState SummaryState { get; set; }

        public DataLoader<ExerciseSet> DataLoader
        {
            get => _dataLoader;
            set => SetProperty(ref _dataLoader, value);
        }

        #endregion

        #region Methods

        #region Setup Methods

        /// <summary>
        /// Only "Before" and "Summary" are accepted as starting states. Any other string throws
        /// InvalidOperationException. SummaryState has a public setter, so "Summary" returns
        /// whichever object was assigned last.
        /// </summary>
        private IExerciseState GetExerciseStateByMagicString(string stateName)
        {
            switch(stateName)
            {
                case "Before":
                    return BeforeState;
                case "Summary":
                    return SummaryState;
            }

            throw new InvalidOperationException( $"Unknown state: {stateName}" );
        }

        /// <summary>
        /// When this event has any subscriber, Dispatcher_Countdown hands the start over to it
        /// instead of calling Start directly.
        /// </summary>
        public event EventHandler OnSetStarted;

        /// <summary>
        /// Raised by HandleEstopChanged when the e-stop status changes during the pre-set
        /// countdown.
        /// </summary>
        internal event EventHandler PreExerciseCountdownCancelRequested;

        /// <summary>
        /// Assigns the state first, so code run by ApplyState sees the new ExerciseState.
        /// </summary>
        public void SetExerciseState(IExerciseState exerciseState)
        {
            ExerciseState = exerciseState;
            ExerciseState.ApplyState();
        }

        #endregion

        #region SaveToDatabase

        /// <summary>
        /// Stops accumulation first so the copied values are final. The set date comes from the
        /// first graph-mode point, so GraphModeData must hold at least one point or the index
        /// throws. The rep-scheme data and the event stream are serialized on two thread-pool tasks
        /// and both must finish before the set is persisted. Notes are then saved with the current
        /// set excluded, since it was just written, and the session marks this exercise performed.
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
            MaxCalculationLogic.CalculateMaxes(ExerciseSet, ExerciseMetrics.TimeSpanData);

            ExerciseSet.LastUpdate = DateTime.Now;

            SharedViewModelUtils.SaveComparisonToSet(this);

            var repSchemeSaveTask = Task.Run(SaveRepSchemeDetailsToSet);
            var eventStreamSaveTask = Task.Run(SaveEventStreamDetailsToSet);

            await Task.WhenAll( repSchemeSaveTask, eventStreamSaveTask);

            await _dataService.SaveExerciseSet(ExerciseSet);

            await SaveWorkoutNotes(true);
            Session.MarkCurrentExercisePerformed(ExerciseSet);
        }

        private void SaveEventStreamDetailsToSet()
        {
            // Serializes the accumulator's events with null values left out and enums written as
            // names rather than numbers.
            ExerciseSet.SerializedEventStreamData = JsonConvert.SerializeObject(Accumulator.Events,
                                                                                new JsonSerializerSettings
                                                                {
                                                                    NullValueHandling = NullValueHandling.Ignore,
                                                                    Converters = new List<JsonConverter>
                                                                                 {
                                                                                     new StringEnumConverter()
                                                                                 }
                                                                });
        }

        private void SaveRepSchemeDetailsToSet()
        {
            MovementMode.SaveDataToSet(ExerciseSet);
        }

        /// <summary>
        /// Records the protocol type and parameter on the set, then lets the protocol write its own
        /// data. _protocol has to be non-null by now.
        /// </summary>
        private void SaveProtocolParameter()
        {
            ExerciseSet.Protocol = _protocol.Type;
            ExerciseSet.ProtocolParameter = _protocol.ParameterValue;
            _protocol.OnSave(ExerciseSet);
        }

        /// <summary>
        /// dontSaveOurSet skips the current set when it is among the changed sets. Otherwise the
        /// current set is saved inside the loop, with a refetch when SaveComparisonToSet returns
        /// true, and the flag is then set so the final block does not save it again. Example:
        /// called with false when only an older set changed, that set is saved in the loop and the
        /// current set goes through the final block.
        /// </summary>
        private async Task SaveWorkoutNotes(bool dontSaveOurSet)
        {
            var changedSets = NotesViewModel.GetChangedNoteSets();

            if (changedSets.Any())
            {
                foreach (var set in changedSets)
                {
                    var isOurSet = false;
                    bool needRefetch = false;

                    if (set == ExerciseSet)
                    {
                        if (dontSaveOurSet)
                            continue;
                        
                        isOurSet = true;
                    }
                    if (isOurSet && SharedViewModelUtils.SaveComparisonToSet(this))
                    {
                        needRefetch = true;
                    }

                    await ExerciseSetTools.SaveWithRefreshedData(set, needRefetch, _eventAggregator, _dataService).ConfigureAwait(true);
                    if (isOurSet)
                        dontSaveOurSet = true;
                }
            }

            // Still false here only if the current set was not among the changed sets. It is then
            // saved, with a refetch, only when SaveComparisonToSet returns true.
            if (!dontSaveOurSet)
            {
                if (SharedViewModelUtils.SaveComparisonToSet(this))
                {
                    await ExerciseSetTools.SaveWithRefreshedData(ExerciseSet, true, _eventAggregator, _dataService).ConfigureAwait(true);
                }
            }

            // Clears the change tracking so the same edits are not saved again on the next call.
            NotesViewModel.ResetChangedSets();
        }

        #endregion

        /// <summary>
        /// False while there is no exercise state. Otherwise the state object decides, and
        /// UpdateDifferenceVisible re-raises this property.
        /// </summary>
        public bool DifferencesVisible => ExerciseState?.AreDifferencesVisible() ?? false;

        public DelegateCommand<ExerciseSet> SelectPastExerciseSetCommand { get; set; }

        public DelegateCommand<ExerciseSet> ScrollSetIntoViewCommand { get; set; }

        public event EventHandler<ExerciseSetEventArgs> ScrollSetIntoView;
        /// <summary>
        /// The controller's maximum speed must already be known, or the start is aborted with
        /// ShouldNeverHappenException. The order is: protocol hook, then the ExerciseStarted event,
        /// then the movement mode hook.
        /// </summary>
        public void ExerciseSetStarted()
        {
            if (!MotorControllerValues.MaxScx11Speed.HasValue)
                throw new ShouldNeverHappenException();

            _protocol.OnSetStarted();

            PublishEvent<ExerciseStarted>();
            MovementMode.OnSetStarted();
        }

        /// <summary>
        /// Saves changed notes, including the current set, before publishing the event.
        /// ConfigureAwait(true) keeps the publish on the captured context.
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
        /// Passes true so note edits on the current set are not saved before going back.
        /// </summary>
        public async void GoBackWithoutSavingCurrentSet()
        {
            await SaveWorkoutNotes(true);
            _eventAggregator.GetEvent<BackFromExercise>().Publish();
        }

        public MotorControllerValues MotorControllerValues { get; }

        public IEventStreamAccumulatorControl Accumulator { get; }

        private IRetrieveLocationData LocationDataRetriever { get; }

        public MotorHandler MotorHandler { get; }

        /// <summary>
        /// The first switch re-raises metric names as this view model's own property changes and
        /// copies the latest time span into graph slot 0. The second switch updates SetValues, the
        /// force and reset visibility, and the speed. Force and Intensity each appear in both
        /// switches, so they take both paths.
        /// </summary>
        private void ExerciseMetricsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ExerciseMetrics.Force):
                case nameof(ExerciseMetrics.Intensity):
                case nameof(ExerciseMetrics.Max):
                case nameof(ExerciseMetrics.ElapsedSeconds):
                case nameof(ExerciseMetrics.RawOutput):
                    RaisePropertyChanged(e.PropertyName);
                    break;
                case nameof(ExerciseMetrics.LatestTimeSpan):
                    SetGraphTimeSpan(0, ExerciseMetrics.LatestTimeSpan);
                    break;
            }

            switch (e.PropertyName)
            {
                case nameof(ExerciseMetrics.Max):
                    HandleMaxChanged(ExerciseMetrics.Max);
                    break;
                case nameof(ExerciseMetrics.Intensity):
                    HandleIntensityChanged(ExerciseMetrics.Intensity);
                    break;
                case nameof(ExerciseMetrics.RawOutput):
                    HandleOutputUpdated();
                    break;
                case nameof(ExerciseMetrics.ElapsedSeconds):
                    HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));
                    break;
                case nameof(ExerciseMetrics.Force):
                case nameof(ExerciseMetrics.Active):
                    RaisePropertyChanged(nameof(ForceVisible));
                    UpdateResetVisible();
                    break;
                case nameof(ExerciseMetrics.HasSpeed):
                    // Once the metrics report a speed, the manual speed adjuster is hidden.
                    if (ExerciseMetrics.HasSpeed)
                        AdjustSpeedVisible = false;
                    break;
                case nameof(ExerciseMetrics.Speed):
                    if (ExerciseMetrics.HasSpeed)
                        Speed = (int) (ExerciseMetrics.Speed * 10);
                    break;
            }
        }

        /// <summary>
        /// Creates the two-slot collection on first use. Slot 0 holds the running set's latest time
        /// span.
        /// </summary>
        private void SetGraphTimeSpan(int timeSpanIndex, TimeSpan value)
        {
            if (LatestTimeSpan == null)
                LatestTimeSpan = new ObservableCollection<TimeSpan> {TimeSpan.FromTicks(0), TimeSpan.FromTicks(0)};

            LatestTimeSpan[timeSpanIndex] = value;
        }

        /// <summary>
        /// Makes the chosen set the comparison set and reloads the ghost-car data and previous
        /// values. The compare-presets box is shown only when ShouldAskToMatchPresets agrees;
        /// otherwise any open box is closed.
        /// </summary>
        private void SelectPastExerciseSet(ExerciseSet set)
        {
            LastApplesToApplesExerciseSet = set;
            PreparePreviousSetVariables();

            if (ShouldAskToMatchPresets(set, MovementMode, Protocol))
            {
                ComparisonBoxViewModel = new ComparisonBoxViewModel(MovementMode.TripPlannerViewModel, Protocol.ToProtocolLine(), MovementMode.Name, set, UserDecidedOnPresets);
                ComparisonBoxVisible = true;
            }
            else
            {
                ComparisonBoxVisible = false;
            }
        }

        /// <summary>
        /// Returns false for a null set or protocol, outside the Before state, or while a start is
        /// in progress. A mode that understands comparisons can ask for the dialog. Otherwise the
        /// protocol decides: for example, a past set with Reps and parameter 10 against a current
        /// Reps protocol with 12 gives true, and an identical type and parameter gives false.
        /// </summary>
        private bool ShouldAskToMatchPresets(ExerciseSet set, IMovementMode movementMode, IProtocol protocol)
        {
            if (set == null || protocol == null) return false;

            if (!(ExerciseState is BeforeExerciseState) || _inStartPreamble)
                return false;

            if (movementMode is IUnderstandsComparisons m && m.ShouldShowComparisonDialog(set))
            {
                return true;
            }

            // even if movement mode doesn't understand comparisons, still show the dialog if protocol or param are different
            if (set.Protocol != protocol.Type ||
                (set.Protocol == protocol.Type && set.ProtocolParameter != protocol.ParameterValue))
                return true;
            return false;
        }

        public bool NotesBoxVisible
        {
            get => _notesBoxVisible;
            // Re-raises ShowEditNotesCommand's CanExecute, because that command is disabled while
            // the box is visible.
            set
            {
                SetProperty(ref _notesBoxVisible, value);
                ShowEditNotesCommand.RaiseCanExecuteChanged();
            }
        }

        private DelegateCommand<string> AdjustSpeedCommand { get; }

        public bool AdjustSpeedVisible
        {
            get => _adjustSpeedVisible;
            set => SetProperty(ref _adjustSpeedVisible, value);
        }

        private int Speed
        {
            get => _speed;
            // CanAdjustSpeed depends on this value, so the command is re-evaluated on the
            // dispatcher. The null check covers assignments that happen before the constructor has
            // created AdjustSpeedCommand.
            set
            {
                SetProperty(ref _speed, value);

                if (AdjustSpeedCommand != null)
                    ActionExtensions.RunOnDispatcherAsync(AdjustSpeedCommand.RaiseCanExecuteChanged);
            }
        }

        public string WindowTitle { get; set; }

        public DelegateCommand<ExerciseSet> ShowEditNotesCommand { get; set; }

        public ILoadCellState LoadCellState
        {
            get => _loadCellState;
            // Moves the shared hardware handler from the old load-cell state to the new one, the
            // same way as MotorControllerState.
            private set
            {
                if (_loadCellState != null)
                    _loadCellState.PropertyChanged -= HardwareStatePropertyChanged;

                SetProperty(ref _loadCellState, value);

                if (_loadCellState != null)
                    _loadCellState.PropertyChanged += HardwareStatePropertyChanged;
            }
        }

        /// <summary>
        /// One handler serves both hardware state objects, and the sender identifies which one
        /// fired. Each change re-checks StartCommand on the dispatcher. The IsReady check compares
        /// only the name, so a readiness change from either device refreshes the checklist. Device
        /// values are initialized only when the controller itself becomes ready.
        /// </summary>
        private void HardwareStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ActionExtensions.RunOnDispatcherAsync(() => StartCommand?.RaiseCanExecuteChanged());

            if (sender == LoadCellState && e.PropertyName == nameof(ILoadCellState.IsCalibrated))
            {
                // Opens the calibration box whenever the load cell becomes uncalibrated and closes
                // it once calibration succeeds.
                CalibrationVisible = !LoadCellState.IsCalibrated;
                UpdateResetVisible();
                UpdateChecklist();
            }

            if (e.PropertyName == nameof(ILoadCellState.IsReady))
                UpdateChecklist();

            if (e.PropertyName == nameof(IMotorControllerState.IsReady) && MotorControllerState.IsReady &&
                sender == MotorControllerState)
                InitMotorControllerDeviceRelatedValues();

            if (sender == MotorControllerState && e.PropertyName == nameof(IMotorControllerState.IsAlarmRaised))
            {
                HandleAlarmChanged(MotorControllerState.IsAlarmRaised);
            }

            if (sender == MotorControllerState && e.PropertyName == nameof(IMotorControllerState.EstopStatus))
            {
                HandleEstopChanged(MotorControllerState.EstopStatus);
                MovementMode?.EstopStatusChanged(MotorControllerState.EstopStatus);
            }
        }

        /// <summary>
        /// Cancels a countdown that is still running, then, on the dispatcher, ends a running set
        /// for any status other than EstopStatus.NotTriggered. An Estop event is added first when
        /// the accumulator also accepts input, so the saved event stream includes it.
        /// </summary>
        private void HandleEstopChanged(EstopStatus estopStatus)
        {
            // if they pressed e-stop while we were counting down, we need to bail out
            if ( _inPreExerciseCountdown )
            {
                PreExerciseCountdownCancelRequested?.Invoke(this, null);
                _inPreExerciseCountdown = false;
            }

            ActionExtensions.RunOnDispatcherAsync(() =>
                                                  {
                                                      if (ExerciseState is DuringExerciseState && estopStatus != EstopStatus.NotTriggered)
                                                      {
                                                          if (Accumulator is IEventStreamAccumulatorInput input)
                                                              input.OnEvent(Galroza.Services.ForceCell.Model.MotorControllerEventType.Estop,
                                                                            DateTime.Now);
                                                          ExerciseState.FinishExercise();
                                                      }
                                                  },
                                                  true);
        }

        /// <summary>
        /// A raised alarm ends the set only while it is running. Clearing the alarm has no effect
        /// here.
        /// </summary>
        private void HandleAlarmChanged(bool isAlarmRaised)
        {
            ActionExtensions.RunOnDispatcherAsync(() =>
                                                  {
                                                      if (ExerciseState is DuringExerciseState && isAlarmRaised)
                                                          ExerciseState.FinishExercise();
                                                  },
                                                  true);
        }

        public Session Session
        {
            get => _session;
            set => SetProperty(ref _session, value);
        }

        public MachineOptions Options
        {
            get => _options;
            set => SetProperty(ref _options, value);
        }

        /// <summary>
        /// Starts a fresh OutputGraphPoints collection and subscribes to future TimeSpanData
        /// changes. Points already recorded are converted immediately, so the graph catches up with
        /// data gathered before setup.
        /// </summary>
        private void SetupOutputGraphPoints(Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> outputPointsAfterAddAction)
        {
            OutputGraphPoints = new ObservableCollection<TimeSpanDataPoint>();
            _outputPointsAfterAddAction = MakePointsAddedHandler(0,outputPointsAfterAddAction);

            ExerciseMetrics.TimeSpanData.CollectionChanged +=
                OutputGraphPoints_HandleForceCellPointsChanged;

            if (ExerciseMetrics.TimeSpanData.Any())
                ProtocolNumberCrunching.AddPointsToCollection(ExerciseMetrics.TimeSpanData,
                                               OutputGraphPoints,
                                               ProtocolNumberCrunching.MakeNextOutputPoint,
                                               _outputPointsAfterAddAction);
        }

        private void OutputGraphPoints_HandleForceCellPointsChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Reset are handled. A Remove, Replace or Move on TimeSpanData throws.
            // Added points are converted with MakeNextOutputPoint and appended, with the after-add
            // action applied.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    ProtocolNumberCrunching.AddPointsToCollection(e.NewItems.Cast<TimeSpanDataPoint>(),
                        OutputGraphPoints,
                        ProtocolNumberCrunching.MakeNextOutputPoint,
                        _outputPointsAfterAddAction);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    OutputGraphPoints.Clear();
                    break;
                default:
                    throw new Exception("unhandled collection action: " + e.Action);
            }
        }

        /// <summary>
        /// Removes the subscriptions this view model made on metrics, notes, hardware states, the
        /// accumulator and MotorHandler, and disposes the mode, protocol, sound players and child
        /// view models. ExerciseMetrics is detached explicitly before being set to null, and
        /// removing a handler that is no longer attached has no effect in C#.
        /// </summary>
        public void Dispose()
        {
            MovementMode?.Dispose();
            if (ExerciseMetrics != null)
            {
                ExerciseMetrics.PropertyChanged -= ExerciseMetricsPropertyChanged;
                ExerciseMetrics.TimeSpanData.CollectionChanged -=
                    OutputGraphPoints_HandleForceCellPointsChanged;
            }

            _betterPlayer.Dispose();
            _worsePlayer.Dispose();

            ExerciseMetrics = null;
            if (NotesViewModel != null)
            {
                NotesViewModel.Closing -= NotesViewModelClosing;
            }

            DisposeProtocol(_protocol);
            LoadCellState.PropertyChanged -= HardwareStatePropertyChanged;
            MotorControllerState.PropertyChanged -= HardwareStatePropertyChanged;
            
            ProtocolSetupViewModel?.Dispose();
            Accumulator.OnEventData -= AccumulatorOnEventData;

            ConcentricInroadViewModel?.Dispose();
            EccentricInroadViewModel?.Dispose();

            MetronomeViewModel?.Dispose();
            MotorHandler.MovingMessageShowing -= MotorHandlerOnMovingMessageShowing;
            MotorHandler.MovingMessageHidden -= MotorHandlerOnMovingMessageHidden;

            CalibrationViewModel?.Dispose();
        }

        private void DisposeProtocol(IProtocol protocol)
        {
            if (protocol != null)
                protocol.Dispose();
        }

        /// <summary>
        /// Creates all four states before looking one up by name, so the lookup never returns an
        /// unassigned state. Applying the state may raise the hardware- and button-related
        /// properties.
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
        /// Uses the set's stored ComparisonSet as the comparison and builds a protocol of its type,
        /// or Reps when there is none. The output graph is wired after Protocol exists because each
        /// graphed point goes to Protocol.OnPointGraphed. The lambda reads Protocol at call time,
        /// so later protocol swaps receive the points.
        /// </summary>
        private void UpdateApplesToApplesSet()
        {
            LastApplesToApplesExerciseSet = ExerciseSet.ComparisonSet;

            Protocol = MakeProtocol(ExerciseSet?.ComparisonSet?.Protocol ?? ProtocolType.Reps);
            Protocol.OnSelected();
            PreparePreviousSetVariables();
            SetupOutputGraphPoints((p, c) => Protocol.OnPointGraphed(p, c));
        }
        
        /// <summary>
        /// Any type without a case of its own falls back to InroadProtocol. RepsProtocol is the
        /// only one that also takes the accumulator.
        /// </summary>
        private IProtocol MakeProtocol(ProtocolType protocol)
        {
            switch (protocol)
            {
                case ProtocolType.Inroad: return new InroadProtocol(this, true);
                case ProtocolType.Countdown: return new CountdownProtocol(this, true);
                case ProtocolType.TimeTrial: return new TimeTrialProtocol(this, true);
                case ProtocolType.Reps: return new RepsProtocol(this, Accumulator, true);
                default: return new InroadProtocol(this, true);
            }
        }

        /// <summary>
        /// Clears and refills the ghost-car graphs and previous-set values from
        /// LastApplesToApplesExerciseSet. With no comparison set, the previous values are zeroed.
        /// The displayed differences and the protocol's estimate are refreshed either way.
        /// </summary>
        private void PreparePreviousSetVariables()
        {
            if (GhostCarOutputPoints == null) GhostCarOutputPoints = new ObservableCollection<TimeSpanDataPoint>();
            if (GhostCarForcePoints == null) GhostCarForcePoints = new ObservableCollection<TimeSpanDataPoint>();

            GhostCarOutputPoints.Clear();
            GhostCarForcePoints.Clear();

            if (LastApplesToApplesExerciseSet != null)
            {
                SetValues.PreviousMax = LastApplesToApplesExerciseSet.MaxLoad;
                SetValues.PreviousIntensity = LastApplesToApplesExerciseSet.Intensity;
                SetValues.PreviousOutput = LastApplesToApplesExerciseSet.Output;
                SetValues.PreviousTime = TimeSpan.FromSeconds(LastApplesToApplesExerciseSet.ElapsedSeconds);
                // Adopts the past set's speed only when no speed is chosen yet and the past speed
                // is not off. Examples: current 0 with past 35 gives 35; current 20 with past 35
                // keeps 20; current -1 with past -1 keeps -1.
                Speed = Speed <= 0 && LastApplesToApplesExerciseSet.Speed >= 0 // treat 0 speed as no-preference
                            ? LastApplesToApplesExerciseSet.Speed
                            : Speed;
                
                // Builds two ghost-car series from the same detailed data. The output series uses
                // MakeNextOutputPoint, and the force series copies each point unchanged through
                // the identity function. DetailedData must be non-null here.
                ProtocolNumberCrunching.AddPointsToCollection(LastApplesToApplesExerciseSet.DetailedData.ToTimeSpanDataPoints(), GhostCarOutputPoints,
                    ProtocolNumberCrunching.MakeNextOutputPoint);
                
                ProtocolNumberCrunching.AddPointsToCollection(LastApplesToApplesExerciseSet.DetailedData.ToTimeSpanDataPoints(), GhostCarForcePoints,
                                               (c, l) => c);

                // Slot 1 of the cumulative-output and graph-max collections holds the previous
                // set. Slot 0 holds the running set.
                SetCumulativeOutput(1, SetValues.PreviousOutput);
                SetGraphMax(1, SetValues.PreviousMax);

                SetValues.PreviousEccentricMax = LastApplesToApplesExerciseSet.EccentricMax ?? 0;
                SetValues.PreviousConcentricMax = LastApplesToApplesExerciseSet.ConcentricMax ?? 0;
            }
            else
            {
                SetValues.PreviousMax = 0;
                SetGraphMax(1, SetValues.PreviousMax);

                SetValues.PreviousIntensity = 0;
                SetValues.PreviousOutput = 0;
                SetValues.PreviousTime = TimeSpan.FromTicks(0);
                SetValues.PreviousEccentricMax = 0;
                SetValues.PreviousConcentricMax = 0;
            }

            UpdateDifferenceVisible();
            UpdateEstimatedParameterValue();
        }

        private void UpdateEstimatedParameterValue()
        {
            _protocol?.OnPreviousSetChanged(LastApplesToApplesExerciseSet);
        }

        #endregion

        #region Updating Child View Models

        /// <summary>
        /// Keeps the displayed max and graph slot 0 in step whenever the metric max changes.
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
            // The displayed output is one tenth of the metrics' raw output.
            SetValues.Output = ExerciseMetrics.RawOutput / 10;
        }

        private void HandleTimeUpdated(TimeSpan elapsedTime)
        {
            SetValues.ElapsedTime = elapsedTime;
        }

        /// <summary>
        /// The TimeSpanData subscription is removed here but is added again only by
        /// SetupOutputGraphPoints, so assigning new metrics does not by itself feed
        /// OutputGraphPoints.
        /// </summary>
        public IExerciseMetrics ExerciseMetrics
        {
            get => _exerciseMetrics;
            set
            {
                // We need this because this unsubscribes us from previous force cell metrics
                // so they don't update our graphs and things
                if (_exerciseMetrics != null)
                {
                    _exerciseMetrics.PropertyChanged -= ExerciseMetricsPropertyChanged;

                    if (_exerciseMetrics.TimeSpanData != null)
                        _exerciseMetrics.TimeSpanData.CollectionChanged -=
                            OutputGraphPoints_HandleForceCellPointsChanged;
                }

                _exerciseMetrics = value;

                if (_exerciseMetrics != null)
                    _exerciseMetrics.PropertyChanged += ExerciseMetricsPropertyChanged;
            }
        }

        #endregion

        #region Buttons

        /// <summary>
        /// The Start button needs both the state's StartVisible and a complete checklist. Both
        /// setters re-raise this property.
        /// </summary>
        public bool StartActuallyVisible => StartVisible && Checklist.IsReady;

        public bool StartVisible
        {
            get => _startVisible;
            set
            {
                // Also refreshes the derived Start visibility, the start command and
                // CanSkipExercise, since all three depend on this flag.
                SetProperty(ref _startVisible, value);
                RaisePropertyChanged( nameof(StartActuallyVisible) );
                StartCommand?.RaiseCanExecuteChanged();

                RaisePropertyChanged(nameof(CanSkipExercise));
            }
        }

        public bool StopVisible
        {
            get => _stopVisible;
            set => SetProperty(ref _stopVisible, value);
        }

        public bool FinishVisible
        {
            get => _finishVisible;
            set
            {
                SetProperty(ref _finishVisible, value);
                FinishCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool BackVisible
        {
            get => _backVisible;
            set
            {
                SetProperty(ref _backVisible, value);
                BackCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool CancelVisible
        {
            get => _cancelVisible;
            set
            {
                SetProperty(ref _cancelVisible, value);
                CancelCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool AdjustParameterVisible
        {
            get => _adjustParameterVisible;
            set => SetProperty(ref _adjustParameterVisible, value);
        }

        /// <summary>
        /// Formats the exercise type captured at construction.
        /// </summary>
        public string ExerciseName => _selectedExercise.Name();

        public ObservableCollection<TimeSpan> LatestTimeSpan
        {
            get => _latestTimeSpan;
            set => SetProperty(ref _latestTimeSpan, value);
        }

        #endregion

        /// <summary>
        /// Visible only when ForceCanBeVisible is set, metrics exist, and either force is positive
        /// or the metrics are active. Changes to Force and Active re-raise it.
        /// </summary>
        public bool ForceVisible => ForceCanBeVisible && ExerciseMetrics != null && (ExerciseMetrics.Force > 0 || ExerciseMetrics.Active);

        public ExerciseSet LastApplesToApplesExerciseSet
        {
            get => _lastApplesToApplesExerciseSet;
            set => SetProperty(ref _lastApplesToApplesExerciseSet, value);
        }

        public IExerciseState ExerciseState { get; private set; }

        #region Commands

        public DelegateCommand StartCommand { get; }
        public DelegateCommand StopCommand { get; }
        public DelegateCommand FinishCommand { get; }
        public DelegateCommand BackCommand { get; }
        public DelegateCommand CancelCommand { get; }
        
        #region Methods

        /// <summary>
        /// Stops both accumulators before resetting them, so nothing is added between the reset and
        /// the display refresh. The Handle calls then push the reset values into SetValues and
        /// graph slot 0.
        /// </summary>
        public void ClearExerciseSetDetails()
        {
            ExerciseMetrics.StopAccumulating();
            ExerciseMetrics.ResetStatistics();
            Accumulator.StopAccumulating();
            Accumulator.Reset();

            HandleMaxChanged(ExerciseMetrics.Max);
            HandleOutputUpdated();
            HandleIntensityChanged(ExerciseMetrics.Intensity);
            HandleTimeUpdated(TimeSpan.FromSeconds(ExerciseMetrics.ElapsedSeconds));
            SetGraphTimeSpan(0, TimeSpan.FromTicks(0));
        }

        /// <summary>
        /// Runs on the dispatcher even when called from the thread pool. If anything subscribes to
        /// OnSetStarted, the countdown flag is set and the subscriber takes over. Otherwise the set
        /// starts at once.
        /// </summary>
        private void Dispatcher_Countdown()
        {
            ActionExtensions.RunOnDispatcherAsync(() =>
                                                  {
                                                      if (OnSetStarted != null)
                                                      {
                                                          _inPreExerciseCountdown = true;
                                                          OnSetStarted.Invoke(this, null);
                                                          return;
                                                      }

                                                      Start();
                                                  });
        }

        /// <summary>
        /// Clears both start flags, lets a hooked mode prepare, and resets _firstRepDone so the
        /// first direction change of the new set plays no sound. The exercise state then starts the
        /// set.
        /// </summary>
        public void Start()
        {
            _inStartPreamble = false;

            _inPreExerciseCountdown = false; // countdown has completed

            if (MovementMode is IHookedMovementMode m)
            {
                m.OnSetStarting();
            }
            _firstRepDone = false;
            ExerciseState.StartExercise();
        }

        /// <summary>
        /// Ends the start preamble, so the compare-presets dialog can appear again, and tells a
        /// hooked mode that the countdown was cancelled.
        /// </summary>
        internal void PreExerciseCountdownCancelled()
        {
            _inStartPreamble = false;
            
            if (MovementMode is IHookedMovementMode m)
            {
                m.OnPreExerciseCountdownCancelled();
            }
        }

        /// <summary>
        /// The protocol decides whether the set beat the comparison, which chooses between the
        /// finish and finish-under sounds.
        /// </summary>
        public void PlayAfterSetSound()
        {
            var player = IsSetBetter() ? _betterPlayer : _worsePlayer;

            PlaySound(player);
        }

        public void PlaySound(System.Media.SoundPlayer soundPlayer)
        {
            if ( !Options.MuteSounds )
                soundPlayer.Play();
        }



        /// <summary>
        /// Compares by reference with SummaryState. Both are null until SetupStartingState runs.
        /// </summary>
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
        /// Creates the three-slot collection on first use. Slot 0 is written by the output-point
        /// handler and slot 1 by PreparePreviousSetVariables. Slot 2 is not written in this class.
        /// </summary>
        public void SetCumulativeOutput(int cumulativeIndex, double value)
        {
            if (CumulativeOutputs == null)
                CumulativeOutputs = new ObservableCollection<double> {0.0, 0, 0};

            CumulativeOutputs[cumulativeIndex] = value;
        }

        /// <summary>
        /// Restores the saved maxes into SetValues, rebuilds the protocol with the set's own type
        /// and parameter, and runs its set-started hook so a finished set can be shown again.
        /// </summary>
        public void SetupProtocolFromSummary()
        {
            SetValues.EccentricMax = ExerciseSet.EccentricMax ?? 0;
            SetValues.ConcentricMax = ExerciseSet.ConcentricMax ?? 0;
            SetupProtocolFromSet(ExerciseSet);
            Protocol.OnSetStarted();
        }

        /// <summary>
        /// Replacing Protocol disposes the old one through the setter. OnSelected runs before the
        /// parameter is copied from the set.
        /// </summary>
        private void SetupProtocolFromSet(ExerciseSet set)
        {
            Protocol = MakeProtocol(set.Protocol);
            Protocol.OnSelected();
            Protocol.UpdateParameterFromSet(set);
        }

        /// <summary>
        /// Creates the two-slot collection on first use. Slot 0 holds the running set's max and
        /// slot 1 the previous set's max.
        /// </summary>
        public void SetGraphMax(int maxIndex, double maxValue)
        {
            if (GraphMax == null)
                GraphMax = new ObservableCollection<double> {0.0, 0};

            GraphMax[maxIndex] = maxValue;
        }

        /// <summary>
        /// Explicit implementation so that code holding only IExerciseViewModel can raise change
        /// notifications through BindableBase.
        /// </summary>
        void IExerciseViewModel.RaisePropertyChanged(string propertyName)
        {
            base.RaisePropertyChanged( propertyName );
        }

        public void UpdateDifferenceVisible()
        {
            RaisePropertyChanged(nameof(DifferencesVisible));
        }

        public void UpdateResetVisible()
        {
            // Requires ResetCanBeVisible, metrics and positive force. It is re-evaluated on force,
            // active and calibration changes.
            ResetVisible = ResetCanBeVisible && ExerciseMetrics != null && ExerciseMetrics.Force > 0;
        }

        public DelegateCommand TareCommand { get; set; }

        public bool ResetVisible
        {
            get => _resetVisible;
            set => SetProperty(ref _resetVisible, value);
        }

        /// <summary>
        /// A plain property. Setting it does not refresh ResetVisible, so UpdateResetVisible has to
        /// be called afterwards.
        /// </summary>
        public bool ResetCanBeVisible { get; set; }

        /// <summary>
        /// The order is: the mode's stopping hook, then accumulation stops, then both inroad views
        /// stop, then the mode's awaited stopped hook, then the pause box hides and
        /// ExerciseFinished is published. Being async void, callers do not wait for the awaited
        /// hook.
        /// </summary>
        public async void OnStop()
        {
            if ( MovementMode is IHookedMovementMode m )
            {
                m.OnSetStopping();
            }
            Accumulator.StopAccumulating();
            ConcentricInroadViewModel.OnStop();
            EccentricInroadViewModel.OnStop();

            if ( MovementMode is IHookedMovementMode m2 )
            {
                await m2.OnSetStopped();
            }

            MetronomeViewModel.HidePauseBox();
            PublishEvent<ExerciseFinished>();
        }

        /// <summary>
        /// Sets visibility first, then the reason and warning flag, on the metronome view model
        /// that hosts the moving box.
        /// </summary>
        private void ShowMovingBox(string reason, bool hasWarning)
        {
            MetronomeViewModel.MovingBoxVisible = true;
            MetronomeViewModel.MovingReason = reason;
            MetronomeViewModel.MovingIsWarning = hasWarning;
        }

        private void HideMovingBox()
        {
            MetronomeViewModel.MovingBoxVisible = false;
        }

        /// <summary>
        /// Explicit interface member so movement modes can hide the box through
        /// IMovementModeCompatible.
        /// </summary>
        void IMovementModeCompatible.HideMovingBox()
        {
            HideMovingBox();
        }

        /// <summary>
        /// Both branches clear the set, cancel the protocol, hide the pause box and publish
        /// ExerciseCancelled. A hooked mode is notified before the clearing and its OnCancelled is
        /// awaited after the event is published.
        /// </summary>
        public async void OnCancel()
        {
            if (MovementMode is IHookedMovementMode m)
            {
                m.OnCancelling();
                ClearExerciseSetDetails();
                this.Protocol.OnCancel();
                MetronomeViewModel.HidePauseBox();
                PublishEvent<ExerciseCancelled>();
                await m.OnCancelled();
            }
            else
            {
                ClearExerciseSetDetails();
                this.Protocol.OnCancel();
                MetronomeViewModel.HidePauseBox();
                PublishEvent<ExerciseCancelled>();
            }
        }

        private void PublishEvent<TEvent>() where TEvent : PubSubEvent, new()
        {
            _eventAggregator.GetEvent<TEvent>().Publish();
        }

        #endregion

        public bool ToggleMaxSubsetVisible
        {
            get => _toggleMaxSubsetVisible;
            set => SetProperty(ref _toggleMaxSubsetVisible, value);
        }

        public ObservableCollection<TimeSpanDataPoint> GhostCarForcePoints
        {
            get => _ghostCarForcePoints;
            private set => SetProperty(ref _ghostCarForcePoints, value);
        }

        public ObservableCollection<TimeSpanDataPoint> GhostCarOutputPoints
        {
            get => _ghostCarOutputPoints;
            private set => SetProperty(ref _ghostCarOutputPoints, value);
        }

        public ObservableCollection<TimeSpanDataPoint> OutputGraphPoints
        {
            get => _outputGraphPoints;
            private set => SetProperty(ref _outputGraphPoints, value);
        }

        public ObservableCollection<double> CumulativeOutputs
        {
            get => _cumulativeOutputs;
            set => SetProperty(ref _cumulativeOutputs, value);
        }

        public ObservableCollection<double> GraphMax
        {
            get => _graphMax;
            set => SetProperty(ref _graphMax, value);
        }

        #endregion



        /// <summary>
        /// Wraps a handler so each added point first writes its value into the given cumulative
        /// slot. For example, with index 0 a point of value 120 sets CumulativeOutputs[0] to 120
        /// and then runs the handler, if there is one.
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
        /// Blocks lowering the speed while it is already off, and any step that would reach 1000.
        /// Examples: Speed -1 with -5 is false; 995 with +5 gives 1000, which is false; 990 with +5
        /// is true.
        /// </summary>
        private bool CanAdjustSpeed( string param )
        {
            var num = int.Parse( param );

            if ( Speed < 0 && num < 0 ) // disallow decreasing below off
                return false;

            return Speed + num < 1000;
        }

        /// <summary>
        /// Examples: from -1, +5 gives 0; from 0, -5 gives -1 (off); from 3, -5 gives 0; from 3, +5
        /// gives 8.
        /// </summary>
        private void AdjustSpeed( string param )
        {
            var num = int.Parse( param );

            if ( Speed < 0 && num > 0 ) // lump off into 0 if they hit up
            {
                Speed = 0;
                return;
            }

            if ( Speed == 0 && num < 0 ) // special case minimum
            {
                Speed = -1;
                return;
            }

            if ( Speed > 0 && Speed + num <= 0 ) // clamp to 0 if subtraction goes over
            {
                Speed = 0;
                return;
            }

            Speed += num;
        }

        /// <summary>
        /// Returns a new array on each read, so callers can change it without affecting later
        /// reads.
        /// </summary>
        public string[] AllowedModes =>
            new string[]
            {
                "Automatic",
                "Manual",
                "Static"
            };

        public bool ForceCanBeVisible
        {
            get => _forceCanBeVisible;
            // The callback runs only when the value changes, and then re-raises ForceVisible,
            // which depends on this flag.
            set => SetProperty( ref _forceCanBeVisible, value, () => RaisePropertyChanged( nameof(ForceVisible) ) );
        }

        /// <summary>
        /// The cast applies to Percentage before the multiplication, so a percentage of 42.7
        /// becomes 42 and then 420. RepSchemeBasedFunc picks the function for the mode's concrete
        /// type, and a null mode gives an empty string.
        /// </summary>
        private static string BuildDisplayedSpeedFromMovementMode(IMovementMode movementMode, MovementSpeed motorSpeed)
        {
            int speed = (int) motorSpeed.Percentage * 10;

            return movementMode?.RepSchemeBasedFunc(speed,
                                                (AutomaticMode autoMode, int s) => ((LoopingRepSequenceData)autoMode.Data).AutoModeSpeed(s),
                                                (StaticMode staticMode, int s ) => "Static",
                                                (ManualMode manualMode, int s ) => s.ToDisplayedSpeed(),
                                                (int s) => s.ToDisplayedSpeed()) 
                   ?? string.Empty;
        }

        /// <summary>
        /// Outside the summary the text is built from the live mode and motor speed. In the summary
        /// it shows the speed text stored on the set.
        /// </summary>
        private void SetDisplayedSpeed()
        {
            SetValues.DisplayedSpeed = IsntSummaryState()
                                   ? BuildDisplayedSpeedFromMovementMode(MovementMode, MotorSpeed)
                                   : ExerciseSet.DisplayedSpeed;
        }


        public MetronomeViewModel MetronomeViewModel
        {
            get => _metronomeViewModel;
            set => SetProperty(ref _metronomeViewModel, value);
        }

        /// <summary>
        /// Returns the dispatcher task, so callers can await the CanExecute refresh.
        /// </summary>
        public Task CheckIfCanStart()
        {
            return ActionExtensions.RunOnDispatcherAsync(() => StartCommand.RaiseCanExecuteChanged());
        }

        public bool ProtocolTableVisible
        {
            get => _protocolTableVisible;
            set => SetProperty( ref _protocolTableVisible, value );
        }

        public bool CanAddExercise
        {
            get => _canAddExercise;
            set => SetProperty( ref _canAddExercise, value );
        }

        /// <summary>
        /// Builds and selects the new protocol on the dispatcher. The Protocol setter disposes the
        /// previous one.
        /// </summary>
        void IProtocolSetupCompatible.SetProtocol(ProtocolType type)
        {
            ActionExtensions.RunOnDispatcherAsync(() =>
                                                  {
                                                      Protocol = MakeProtocol(type);
                                                      Protocol.OnSelected();
                                                  });
        }

        /// <summary>
        /// Detaches from and disposes the outgoing mode, and hides the tutorial. When the value
        /// changes, SetProperty's callback refreshes the displayed speed and default direction and
        /// subscribes to the new mode. Start availability is then re-checked on the dispatcher.
        /// </summary>
        public IMovementMode MovementMode
        {
            get => _movementMode;
            private set
            {
                if (_movementMode != null)
                    _movementMode.PropertyChanged -= MovementModeOnPropertyChanged;
                _movementMode?.Dispose();
                TutorialVisible = false;

                SetProperty(ref _movementMode, value, () =>
                                                      {
                                                          SetDisplayedSpeed();
                                                          SetInitialDirection();

                                                          if (_movementMode != null)
                                                              _movementMode.PropertyChanged += MovementModeOnPropertyChanged;
                                                      });

                ActionExtensions.RunOnDispatcherAsync(() => StartCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Sets the metrics' default direction only outside the summary state, so a finished set's
        /// data is not reinterpreted.
        /// </summary>
        private void SetInitialDirection()
        {
            if (IsntSummaryState())
                ExerciseMetrics.DefaultDirection = BuildDefaultDirectionFromMovementMode(MovementMode);
        }

        /// <summary>
        /// An automatic mode with looping data derives the direction from the exercise's
        /// PositiveIsConcentric flag. A static mode is always concentric. Other cases, including no
        /// mode, return the default Direction.
        /// </summary>
        private Direction BuildDefaultDirectionFromMovementMode(IMovementMode movementMode)
        {
            if (movementMode == null)
                return default(Direction);

            return movementMode.RepSchemeBasedFunc("",
                                                   (AutomaticMode mode, string s) =>
                                                   {
                                                       if (mode.Data is LoopingRepSequenceData l)
                                                           return l.AutoModeDefaultDirection(
                                                               ExerciseSet.ExerciseConfiguration
                                                                          .PositiveIsConcentric);
                                                       return default(Direction);
                                                   },
                                                   (StaticMode mode, string s) => Direction.Concentric,
                                                   (ManualMode mode, string s) => default(Direction),
                                                   (string s) => default(Direction));
        }

        /// <summary>
        /// Any property change on the mode may affect speed text or direction, so both are
        /// recomputed without checking which property changed.
        /// </summary>
        private void MovementModeOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SetDisplayedSpeed();
            SetInitialDirection();
        }
    }
}
