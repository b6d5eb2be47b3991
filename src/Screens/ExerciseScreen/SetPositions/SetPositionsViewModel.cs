/*
 * Runs the screen where a user sets and confirms the start and end positions of an exercise's
 * range of motion with a game controller, can run a test repetition that drives the motor through
 * that range, and then reports the result. PrepareToShowForExercise loads the exercise's display
 * data, clears both positions and lets SetupFirstPhase choose one of three entry paths: re-confirm
 * a previous range, re-test a confirmed one, or set a new one. Each phase starts by wiping the
 * previous phase's gamepad subscriptions and flags. It then wires fresh continue/back
 * subscriptions and the confirm, change and test-rep delegates, which both the gamepad and the
 * on-screen commands run. A finished range is raised through Configured and leaving through
 * Cancelled, while VisibilityChanged switches the game controller on and off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Galroza.Data.Domain;
using Galroza.Data.Wpf;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.GameController;
using Galroza.Services.GameController.Common;
using Prism.Commands;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    public class SetPositionsViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Gamepad button labels for the position-picking phases: "Exit" leaves the screen from
        /// phase one and "Back" returns from phase two to phase one.
        /// </summary>
        private const string ConfirmPositionText = "Confirm";
        private const string CancelSettingPositionsText = "Exit";
        private const string BackText = "Back";

        private readonly IPositionSource _positionSource;
        private readonly IControllerWrapperEvents _gameController;
        /// <summary>
        /// Not readonly because it is replaced whenever the motor controller state reports a
        /// different Device.
        /// </summary>
        private IMotorController _motorController;

        private string _backButtonText;
        /// <summary>
        /// Built once in InitializeGameControllerObservables; each phase subscribes to it afresh
        /// and the subscription below is disposed when the phase changes.
        /// </summary>
        private IObservable<EventPattern<GamepadButtonEventArgs>> _backPressedObservable;
        private IDisposable _backPressedSubscription;

        private string _continueButtonText;
        private IObservable<EventPattern<GamepadButtonEventArgs>> _continuePressedObservable;
        private IDisposable _continuePressedSubscription;
        private IDisposable _decreaseSpeedSubscription;
        /// <summary>
        /// Null means the end has not been captured yet; phase two fills it from the live position
        /// and the change-range paths reset it.
        /// </summary>
        private decimal? _endPosition;
        private IDisposable _increaseSpeedSubscription;

        private IDisposable _moveBackwardSubscription;
        private IDisposable _moveForwardSubscription;

        private decimal? _startPosition;
        /// <summary>
        /// A range from an earlier session; whether it is non-null decides the entry path in
        /// SetupFirstPhase.
        /// </summary>
        private RangeOfMotion _previousRange;

        private string _promptStatusText;
        private string _promptSubText;
        private bool _continueButtonVisible;
        private bool _instructionsVisible;
        private Uri _instructionsAddress;
        private readonly IMotorControllerState _motorControllerState;
        private List<Tuple<string, string>> _machineSetup;
        private System.Windows.Controls.Orientation _metronomeOrientation;
        private bool _metronomePositionsReversed;
        private bool _motorCanMove;
        private string _changeSpeedText;
        private string _changePositionText;
        private string _machineImage;
        private MetronomeDimensions _metronomeDimensions;
        private MachineImageDimensions _machineImageDimensions;
        private bool _inSetupMode;
        private bool _inConfirmationMode;
        private bool _isChangeRangeButtonVisible;
        private bool _isConfirmRangeButtonVisible;
        private bool _isTestRepButtonVisible;
        /// <summary>
        /// The three delegates are swapped by each phase, so the same commands and buttons run
        /// whatever the current phase set; the commands use null-conditional calls, so pressing
        /// before any phase has assigned them does nothing.
        /// </summary>
        private Action _confirmRangeAction;
        private Action _changeRangeAction;
        private Action _testRepAction;
        private bool _backButtonVisible;
        private bool _isInTestRep;
        private bool _testRepFirstStepFinished;
        private bool _testRepSecondStepFinished;
        private bool _testRepThirdStepFinished;
        private bool _testRepOnFirstStep;
        private bool _testRepOnSecondStep;
        private bool _testRepOnThirdStep;
        private bool _shouldAutoplay;
        private string _confirmationText;
        private string _warning;
        /// <summary>
        /// Cancellation source of the test rep that is currently running; SetupTestRep sets it just
        /// before PerformTestRep reads it.
        /// </summary>
        private CancellationTokenSource _testRepCancellation;

        /// <summary>
        /// The PropertyChanged handler only sees later device changes, so a device that is already
        /// connected is picked up here directly. InitializeGameControllerObservables must run after
        /// _gameController is assigned because it builds the observables from it.
        /// </summary>
        public SetPositionsViewModel(IMotorControllerState motorControllerState, IControllerWrapperEvents gameController, IPositionSource positionSource, RangeOfMotion machineConstraints, MotorHandler motorHandler, bool shouldAutoplay)
        {
            MachineConstraints = machineConstraints;
            MotorHandler = motorHandler;
            ShouldAutoplay = shouldAutoplay;
            _motorControllerState = motorControllerState;
            _motorControllerState.PropertyChanged += MotorControllerStateOnPropertyChanged;
            if (_motorControllerState.Device != null)
            {
                DeviceAdded(_motorControllerState.Device);
            }
            _gameController = gameController;
            _positionSource = positionSource;
            InitializeGameControllerObservables();

            CancelCommand = new DelegateCommand(Cancel);
            // The lambdas read the delegate fields when the command executes rather than at
            // construction, so each command follows the phase that is active at that moment.
            ConfirmRangeCommand = new DelegateCommand(() => _confirmRangeAction?.Invoke());
            ChangeRangeCommand = new DelegateCommand(() => _changeRangeAction?.Invoke());
            PerformTestRepCommand = new DelegateCommand(() => _testRepAction?.Invoke());
        }

        private void DeviceAdded(IMotorController device)
        {
            _motorController = device;
        }

        private void DeviceRemoved()
        {
            ClearAllTheThings();
        }

        /// <summary>
        /// Moves the view model over to a new motor controller whenever
        /// IMotorControllerState.Device changes.
        /// </summary>
        private void MotorControllerStateOnPropertyChanged(object sender,
            PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName != nameof(IMotorControllerState.Device)) return;
            // Movement and button subscriptions were created against the old controller, so they
            // are torn down before the new device is stored. The stored reference is not cleared
            // when Device becomes null.
            if (_motorController != null)
            {
                DeviceRemoved();
            }

            if (_motorControllerState.Device != null)
            {
                DeviceAdded(_motorControllerState.Device);
            }
        }

        /// <summary>
        /// Stops all gamepad input before telling listeners the user left, so no button press can
        /// act on this screen after Cancelled is raised.
        /// </summary>
        private void Cancel()
        {
            ClearAllTheThings();
            Cancelled?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Shared teardown for cancel, hide, dispose and device change: it disposes every gamepad
        /// subscription and releases the game controller, but it leaves the positions and phase
        /// flags as they were.
        /// </summary>
        private void ClearAllTheThings()
        {
            ClearContinueButtonSubscription();
            ClearBackButtonSubscription();
            DisposeMovementSubscriptions();
            _gameController.IsNeeded = false;
        }

        /// <summary>
        /// Requires exercise.MachineConfiguration to be non-null and throws ArgumentNullException
        /// otherwise, after the notes, warning and image have already been assigned. When no
        /// instructions path is found, InstructionsAddress and InstructionsVisible keep their
        /// earlier values.
        /// </summary>
        internal void PrepareToShowForExercise(ExerciseConfiguration exercise)
        {
            var path = SharedSetPositionsLogic.DetermineFilename(exercise, null); // can't create new exercises, so no new filename
            if (path != null)
            {
                InstructionsAddress = new Uri(path);
                InstructionsVisible = true;
            }
            StartPositionNote = exercise.StartPositionNote;
            EndPositionNote = exercise.EndPositionNote;
            Warning = exercise.Warning;
            MachineImage = SharedSetPositionsLogic.BuildMachineImagePath(exercise);

            var machine = exercise.MachineConfiguration ?? throw new ArgumentNullException("exercise.MachineConfiguration cannot be null for setting positions!");

            // Copies the machine's setup description into a new list of tuples for binding.
            MachineSetup = machine.MachineSetupDescription.Select(tuple => Tuple.Create(tuple.Item1, tuple.Item2)).ToList();
            MetronomeOrientation = machine.IsMetronomeHorizontal ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;
            MetronomePositionsReversed = machine.ReverseNumbers;
            MetronomeDimensions = machine.Dimensions();
            MachineImageDimensions = machine.ImageDimensions();
            // Both positions are cleared before choosing a phase, so values from an earlier
            // exercise never reach phase three or its guard.
            StartPosition = null;
            EndPosition = null;
            SetupFirstPhase();
        }

        /// <summary>
        /// Three cases: a previous range that was confirmed offers re-test or change; a previous
        /// range that was not confirmed must be re-confirmed; and no previous range goes straight
        /// to picking a start position.
        /// </summary>
        private void SetupFirstPhase()
        {
            if (PreviousRange != null)
            {
                if (PreviousRangeWasConfirmed)
                {
                    SetupPreConfirmedRangeFirstPhase();
                }
                else
                {
                    SetupConfirmPreviousRange();
                }
            }
            else
            {
                SetupPhaseOne();
            }
        }

        /// <summary>
        /// Shows the re-confirmation step for a previous range. Confirming raises Configured with
        /// PreviousRange unchanged, and changing drops both positions and starts over at phase one.
        /// </summary>
        private void SetupConfirmPreviousRange()
        {
            InitPhaseAsBlank();
            InSetupMode = false;
            InConfirmationMode = true;
            ConfirmationText = "- GALROZA requires that you re-confirm the range of motion for this exercise.\n"+
                               "- Validate your start and end positions.\n"+
                               "- Perform test and confirm below.";
            IsChangeRangeButtonVisible = true;
            IsConfirmRangeButtonVisible = true;
            IsTestRepButtonVisible = true;
            // Passing this method as onFinished rebuilds the same confirmation screen after a test
            // rep, which also puts _testRepAction back from the stop action to starting a test.
            _testRepAction = () => { SetupTestRep(SetupConfirmPreviousRange, PreviousRange); };
            _confirmRangeAction = () =>
            {
                ShouldAutoplay = false; // If we've confirmed range of motion, we should no longer autoplay until the session controller tells us to again.
                Configured?.Invoke(this, new PositionsSetEventArgs(PreviousRange));
            };

            _changeRangeAction = () =>
            {
                StartPosition = null;
                EndPosition = null;
                SetupPhaseOne();
            };
        }

        /// <summary>
        /// Re-test or change only: the confirm button is hidden here, so a pre-confirmed range is
        /// only reported again through the change-range path ending in phase three.
        /// </summary>
        private void SetupPreConfirmedRangeFirstPhase()
        {
            InitPhaseAsBlank();
            InSetupMode = false;
            InConfirmationMode = true;
            ConfirmationText = "Re-test your existing range of motion or set a new one.";
            IsConfirmRangeButtonVisible = false;
            IsTestRepButtonVisible = true;
            IsChangeRangeButtonVisible = true;
            _testRepAction = () => { SetupTestRep(SetupPreConfirmedRangeFirstPhase, PreviousRange); };

            _changeRangeAction = () =>
            {
                StartPosition = null;
                EndPosition = null;
                SetupPhaseOne();
            };
        }

        private RangeOfMotion MachineConstraints { get; }
        private MotorHandler MotorHandler { get; }
        /// <summary>
        /// Only this class changes it after construction, and it turns false whenever a range is
        /// confirmed.
        /// </summary>
        public bool ShouldAutoplay
        {
            get => _shouldAutoplay;
            private set => SetProperty(ref _shouldAutoplay, value);
        }

        /// <summary>
        /// The two derived position properties have no backing fields, so change notifications for
        /// them are raised here by hand.
        /// </summary>
        public RangeOfMotion PreviousRange
        {
            get => _previousRange;
            set
            {
                SetProperty(ref _previousRange, value);
                RaisePropertyChanged(nameof(PreviousStartPosition));
                RaisePropertyChanged(nameof(PreviousEndPosition));
            }
        }
        public decimal? PreviousStartPosition => PreviousRange?.StartPosition;
        public decimal? PreviousEndPosition => PreviousRange?.EndPosition;
        /// <summary>
        /// Set from outside and read only by SetupFirstPhase, so it must be set before
        /// PrepareToShowForExercise to affect which path is taken.
        /// </summary>
        internal bool PreviousRangeWasConfirmed { get; set; }

        public decimal? StartPosition
        {
            get => _startPosition;
            set => SetProperty(ref _startPosition, value);
        }

        public decimal? EndPosition
        {
            get => _endPosition;
            set => SetProperty(ref _endPosition, value);
        }

        public string PromptStatusText
        {
            get => _promptStatusText;
            set => SetProperty(ref _promptStatusText, value);
        }

        public string PromptSubText
        {
            get => _promptSubText;
            set { SetProperty(ref _promptSubText, value); }
        }

        public string ContinueButtonText
        {
            get => _continueButtonText;
            set => SetProperty(ref _continueButtonText, value);
        }

        public bool ContinueButtonVisible
        {
            get => _continueButtonVisible;
            set => SetProperty(ref _continueButtonVisible, value);
        }

        public string BackButtonText
        {
            get => _backButtonText;
            set => SetProperty(ref _backButtonText, value);
        }

        public void Dispose()
        {
            ClearAllTheThings();
        }

        /// <summary>
        /// Created once and reused; each phase subscribes to these observables and disposes the
        /// subscriptions in turn.
        /// </summary>
        private void InitializeGameControllerObservables()
        {
            _continuePressedObservable = ButtonObservables.ContinuePressed(_gameController);
            _backPressedObservable = ButtonObservables.BackPressed(_gameController);
        }

        /// <summary>
        /// Enables jogging the motor with the gamepad; Continue stores the live position as the
        /// start and moves to phase two, and Back exits the screen.
        /// </summary>
        private void SetupPhaseOne()
        {
            InitPhaseAsBlank();
            InSetupMode = true;
            CreateMovementSubscriptions();
            PromptStatusText = "Set Start Position";
            PromptSubText = StartPositionNote;
            ContinueButtonSubscription(ConfirmPositionText, delegate
                                                            {
                                                                // Reads the position at the moment the button is
                                                                // pressed, not when the phase was set up.
                                                                StartPosition = (decimal)_positionSource.Position;
                                                                SetupPhaseTwo();
                                                            });
            BackButtonSubscription(CancelSettingPositionsText, Cancel);
        }

        /// <summary>
        /// Same jogging as phase one; Continue captures the end position, and Back discards the
        /// start position so phase one begins empty.
        /// </summary>
        private void SetupPhaseTwo()
        {
            InitPhaseAsBlank();
            InSetupMode = true;
            CreateMovementSubscriptions();
            PromptStatusText = "Set End Position";
            PromptSubText = EndPositionNote;
            ContinueButtonSubscription(ConfirmPositionText, delegate
                                                            {
                                                                EndPosition = (decimal)_positionSource.Position;
                                                                SetupPhaseThree();
                                                            });
            BackButtonSubscription(BackText, delegate
                                             {
                                                 StartPosition = null;
                                                 SetupPhaseOne();
                                             });
        }

        /// <summary>
        /// Puts every flag, label and subscription into a neutral state that each phase then builds
        /// on. The action delegates are not cleared here; buttons hidden in this reset cannot be
        /// pressed, and phases that show them assign them again.
        /// </summary>
        private void InitPhaseAsBlank()
        {
            DisposeMovementSubscriptions();
            ClearContinueButtonSubscription();
            ClearBackButtonSubscription();
            InSetupMode = false;
            InConfirmationMode = false;
            IsInTestRep = false;
            IsConfirmRangeButtonVisible = false;
            IsChangeRangeButtonVisible = false;
            IsTestRepButtonVisible = false;
            PromptStatusText = "";
            PromptSubText = "";
            ContinueButtonText = "----";
            BackButtonText = "----";
        }

        /// <summary>
        /// Needs two different, non-null positions. For example, start 12.5 and end 12.5 returns at
        /// once; phase two's subscriptions are still active, so the user can jog on and press
        /// Confirm again.
        /// </summary>
        private void SetupPhaseThree()
        {
            if (StartPosition == EndPosition || StartPosition == null || EndPosition == null)
            {
                return;
            }
            InitPhaseAsBlank();
            InSetupMode = false;
            InConfirmationMode = true;
            ConfirmationText = "Confirm below that the range of motion you have set is safe.";
            IsChangeRangeButtonVisible = true;
            IsConfirmRangeButtonVisible = true;
            IsTestRepButtonVisible = true;
            // The lambda reads StartPosition and EndPosition when it runs, so it tests the values
            // as they are at that time.
            _testRepAction = () =>
                             {
                                 SetupTestRep(SetupPhaseThree, new RangeOfMotion((decimal) StartPosition, (decimal) EndPosition));
                             };

            _confirmRangeAction = () =>
                                  {
                                      // Once we have confirmed ROM, stop automatically going to this screen.
                                      ShouldAutoplay = false;
                                      Configured?.Invoke(this,
                                          new PositionsSetEventArgs(new RangeOfMotion((decimal)StartPosition,
                                              (decimal)EndPosition)));
                                  };

            _changeRangeAction = () =>
                                       {
                                           // Only the end is discarded: changing the range from
                                           // here goes back to phase two with the start position
                                           // kept.
                                           EndPosition = null;
                                           SetupPhaseTwo();
                                       };

            // The gamepad continue and back buttons run the same delegates as the on-screen
            // confirm and change buttons.
            ContinueButtonSubscription("Confirm Range", _confirmRangeAction);
            BackButtonSubscription("Change Range", _changeRangeAction);
        }

        /// <summary>
        /// async void so it can be called from a plain Action. While the test runs, the test-rep
        /// button stays visible and _testRepAction becomes a stop action: it cancels the pending
        /// delays, soft-stops the motor and rebuilds the calling phase through onFinished.
        /// </summary>
        private async void SetupTestRep(Action onFinished, RangeOfMotion range)
        {
            InConfirmationMode = false;
            DisposeMovementSubscriptions();
            ClearContinueButtonSubscription();
            ClearBackButtonSubscription();
            TestRepFirstStepFinished = false;
            TestRepSecondStepFinished = false;
            TestRepThirdStepFinished = false;
            TestRepOnFirstStep = false;
            TestRepOnSecondStep = false;
            TestRepOnThirdStep = false;
            IsInTestRep = true;
            // Kept in a local so that the stop action cancels this run's source even if a later
            // test rep replaces _testRepCancellation.
            var cancellation = new CancellationTokenSource();
            _testRepCancellation = cancellation;
            _testRepAction = () =>
            {
                cancellation.Cancel();
                IsInTestRep = false;
                _motorController.SoftStop();
                onFinished();
            };
            IsConfirmRangeButtonVisible = false;
            IsChangeRangeButtonVisible = false;
            await PerformTestRep(range, onFinished);
        }

        /// <summary>
        /// The old subscription is cleared first, so only one handler reacts to the continue button
        /// at a time.
        /// </summary>
        private void ContinueButtonSubscription(string buttonLabel, Action callToMake)
        {
            ClearContinueButtonSubscription();
            ContinueButtonText = buttonLabel;
            ContinueButtonVisible = true;
            _continuePressedSubscription = _continuePressedObservable.Subscribe(args => { callToMake(); });
        }

        private void BackButtonSubscription(string buttonLabel, Action callToMake)
        {
            ClearBackButtonSubscription();
            BackButtonText = buttonLabel;
            BackButtonVisible = true;
            _backPressedSubscription = _backPressedObservable.Subscribe(delegate
                                                                         {
                                                                             callToMake();
                                                                         });
        }

        /// <summary>
        /// Moves to the start of the range if needed, then to the end, then back to the start. Each
        /// move waits one second first and updates the step flags shown by the view. A
        /// GuaranteedMove result of false ends the run early, clears the prompts and returns to the
        /// calling phase.
        /// </summary>
        private async Task PerformTestRep(RangeOfMotion range, Action onFinished)
        {
            // Captured before the first await, so later changes to the field do not affect this
            // run.
            var cancellation = _testRepCancellation;
            try
            {
                var fullDistance = SpeedCalculations.CalculateDistance(range.StartPosition, range.EndPosition);
                var speedToMove =
                    MovementModeUtils.CalculateSpeedToMove(fullDistance, 6m,
                        _motorController.MaxInchesPerSecond);
                MotorHandler.PrepareToMove();
                // The first move is skipped when the motor is already within 0.001 of the start;
                // for example, at 10.0005 with a start of 10.000 the difference is 0.0005, so the
                // run goes straight to step two.
                if (Math.Abs((decimal) _positionSource.Position - range.StartPosition) > 0.001m)
                {
                    TestRepOnFirstStep = true;
                    await Task.Delay(1000, cancellation.Token);
                    if (await _motorController.GuaranteedMove(_motorControllerState, range.StartPosition, speedToMove) ==
                        false)
                    {
                        PromptStatusText = "";
                        PromptSubText = "";
                        onFinished();
                        return;
                    }
                }

                TestRepOnFirstStep = false;
                TestRepOnSecondStep = true;
                TestRepFirstStepFinished = true;
                await Task.Delay(1000, cancellation.Token);
                if (await _motorController.GuaranteedMove(_motorControllerState, range.EndPosition, speedToMove) == false)
                {
                    PromptStatusText = "";
                    PromptSubText = "";
                    onFinished();
                    return;
                }

                TestRepOnSecondStep = false;
                TestRepOnThirdStep = true;
                TestRepSecondStepFinished = true;
                await Task.Delay(1000, cancellation.Token);
                if (await _motorController.GuaranteedMove(_motorControllerState, range.StartPosition, speedToMove) == false)
                {
                    PromptStatusText = "";
                    PromptSubText = "";
                    onFinished();
                    return;
                }

                TestRepOnThirdStep = false;
                TestRepThirdStepFinished = true;
                await Task.Delay(500, cancellation.Token);
                PromptStatusText = "";
                PromptSubText = "";

                onFinished();
            }
            catch (TaskCanceledException)
            {
                if (cancellation.IsCancellationRequested) return;
                PromptStatusText = "";
                PromptSubText = "";
                onFinished();
            }
        }

        public event EventHandler<PositionsSetEventArgs> Configured;
        public event EventHandler<EventArgs> Cancelled;

        /// <summary>
        /// Showing only marks the game controller as needed and does not rebuild the phase
        /// subscriptions that hiding removed; PrepareToShowForExercise rebuilds them.
        /// </summary>
        public void VisibilityChanged(bool visible)
        {
            if (visible)
            {
                ListenForHardwareEvents();
            }
            else
            {
                ClearAllTheThings();
            }
        }

        private void ListenForHardwareEvents()
        {
            _gameController.IsNeeded = true;
        }

        /// <summary>
        /// Dispose is null-safe, so this is also called before any subscription exists.
        /// </summary>
        private void ClearBackButtonSubscription()
        {
            _backPressedSubscription?.Dispose();
            BackButtonVisible = false;
            BackButtonText = "----";
        }

        private void ClearContinueButtonSubscription()
        {
            _continuePressedSubscription?.Dispose();
            ContinueButtonVisible = false;
            ContinueButtonText = "----";
        }

        /// <summary>
        /// Up jogs toward MachineConstraints.EndPosition and Down toward
        /// MachineConstraints.StartPosition, and the speed buttons refresh the label through the
        /// callback. A device must be present, because UpdateSpeedLabel reads
        /// _motorController.Speed once MotorCanMove is true.
        /// </summary>
        private void CreateMovementSubscriptions()
        {
            _moveForwardSubscription = _gameController.MoveToPointViaButton(_motorController, ButtonType.Up, MachineConstraints.EndPosition);
            _moveBackwardSubscription = _gameController.MoveToPointViaButton(_motorController, ButtonType.Down, MachineConstraints.StartPosition);
            _increaseSpeedSubscription = _gameController.IncreaseSpeed(_motorController, UpdateSpeedLabel);
            _decreaseSpeedSubscription = _gameController.DecreaseSpeed(_motorController, UpdateSpeedLabel);
            MotorCanMove = true;
            UpdateSpeedLabel();
            ChangePositionText = "Position";
        }

        /// <summary>
        /// Formats the percentage with no decimals; for example, 37.6 shows as "Speed (38%)". When
        /// movement is off, the controller is not read and "----" is shown.
        /// </summary>
        private void UpdateSpeedLabel()
        {
            var changeSpeedButtonEnabled = MotorCanMove;
            ChangeSpeedText = changeSpeedButtonEnabled ? $"Speed ({_motorController.Speed.Percentage:F0}%)" : "----";
        }

        /// <summary>
        /// MotorCanMove is cleared before UpdateSpeedLabel, so the label falls back to "----"
        /// without touching _motorController, which may be null.
        /// </summary>
        private void DisposeMovementSubscriptions()
        {
            _moveForwardSubscription?.Dispose();
            _moveBackwardSubscription?.Dispose();
            _increaseSpeedSubscription?.Dispose();
            _decreaseSpeedSubscription?.Dispose();
            MotorCanMove = false;
            UpdateSpeedLabel();
            ChangePositionText = "----";
        }

        public bool InstructionsVisible
        {
            get => _instructionsVisible;
            set => SetProperty(ref _instructionsVisible, value);
        }

        public Uri InstructionsAddress
        {
            get => _instructionsAddress;
            set => SetProperty(ref _instructionsAddress, value);
        }

        public List<Tuple<string, string>> MachineSetup
        {
            get => _machineSetup;
            set => SetProperty(ref _machineSetup, value);
        }

        /// <summary>
        /// Bound by the view; CancelCommand exits directly, and the other three run the current
        /// phase's delegates.
        /// </summary>
        public ICommand CancelCommand { get; set; }
        public ICommand PerformTestRepCommand { get; set; }
        public ICommand ConfirmRangeCommand { get; set; }
        public ICommand ChangeRangeCommand { get; set; }

        public System.Windows.Controls.Orientation MetronomeOrientation
        {
            get => _metronomeOrientation;
            set => SetProperty(ref _metronomeOrientation, value);
        }

        public bool MetronomePositionsReversed
        {
            get => _metronomePositionsReversed;
            set => SetProperty(ref _metronomePositionsReversed, value);
        }

        /// <summary>
        /// True only while jogging subscriptions exist, that is, between
        /// CreateMovementSubscriptions and DisposeMovementSubscriptions.
        /// </summary>
        public bool MotorCanMove
        {
            get => _motorCanMove;
            set => SetProperty(ref _motorCanMove, value);
        }

        public string ChangeSpeedText
        {
            get => _changeSpeedText;
            set => SetProperty(ref _changeSpeedText, value);
        }

        public string ChangePositionText
        {
            get => _changePositionText;
            set => SetProperty(ref _changePositionText, value);
        }

        public string MachineImage
        {
            get => _machineImage;
            set => SetProperty(ref _machineImage, value);
        }

        public MetronomeDimensions MetronomeDimensions
        {
            get => _metronomeDimensions;
            set => SetProperty(ref _metronomeDimensions, value);
        }

        public MachineImageDimensions MachineImageDimensions
        {
            get => _machineImageDimensions;
            set => SetProperty(ref _machineImageDimensions, value);
        }

        /// <summary>
        /// True in the two position-picking phases; InConfirmationMode below is true on the confirm
        /// and re-test screens. A running test rep clears the latter and sets IsInTestRep.
        /// </summary>
        public bool InSetupMode
        {
            get => _inSetupMode;
            set => SetProperty(ref _inSetupMode, value);
        }

        public bool InConfirmationMode
        {
            get => _inConfirmationMode;
            set => SetProperty(ref _inConfirmationMode, value);
        }

        public bool IsChangeRangeButtonVisible
        {
            get => _isChangeRangeButtonVisible;
            set => SetProperty(ref _isChangeRangeButtonVisible, value);
        }

        public bool IsConfirmRangeButtonVisible
        {
            get => _isConfirmRangeButtonVisible;
            set => SetProperty(ref _isConfirmRangeButtonVisible, value);
        }

        public bool IsTestRepButtonVisible
        {
            get => _isTestRepButtonVisible;
            set => SetProperty(ref _isTestRepButtonVisible, value);
        }

        public bool BackButtonVisible
        {
            get => _backButtonVisible;
            set => SetProperty(ref _backButtonVisible, value);
        }

        public bool IsInTestRep
        {
            get => _isInTestRep;
            set => SetProperty(ref _isInTestRep, value);
        }

        /// <summary>
        /// Step flags of a test rep: step one moves to the start, step two to the end and step
        /// three back to the start. The On flags mark the step in progress and the Finished flags
        /// mark completed ones. SetupTestRep resets all six, and they are never set to false
        /// afterwards.
        /// </summary>
        public bool TestRepFirstStepFinished
        {
            get => _testRepFirstStepFinished;
            set => SetProperty(ref _testRepFirstStepFinished, value);
        }

        public bool TestRepSecondStepFinished
        {
            get => _testRepSecondStepFinished;
            set => SetProperty(ref _testRepSecondStepFinished, value);
        }

        public bool TestRepThirdStepFinished
        {
            get => _testRepThirdStepFinished;
            set => SetProperty(ref _testRepThirdStepFinished, value);
        }

        public bool TestRepOnFirstStep
        {
            get => _testRepOnFirstStep;
            set => SetProperty(ref _testRepOnFirstStep, value);
        }

        public bool TestRepOnSecondStep
        {
            get => _testRepOnSecondStep;
            set => SetProperty(ref _testRepOnSecondStep, value);
        }

        public bool TestRepOnThirdStep
        {
            get => _testRepOnThirdStep;
            set => SetProperty(ref _testRepOnThirdStep, value);
        }

        /// <summary>
        /// Shown as the prompt subtext in phase one and phase two respectively; both are filled
        /// from the exercise in PrepareToShowForExercise.
        /// </summary>
        private string StartPositionNote { get; set; }

        private string EndPositionNote { get; set; }

        public string Warning
        {
            get => _warning;
            set => SetProperty(ref _warning, value);
        }

        public string ConfirmationText
        {
            get => _confirmationText;
            set => SetProperty(ref _confirmationText, value);
        }
    }
}
