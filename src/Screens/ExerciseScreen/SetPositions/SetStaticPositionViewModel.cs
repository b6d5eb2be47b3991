/*
 * Guides the user through choosing one static machine position, confirming it, optionally running
 * a timed test rep, and then raising Configured with a range whose start and end are that same
 * position, or raising Cancelled. The gamepad continue and back observables are fetched once in
 * the constructor. Each phase starts with InitPhaseAsBlank, which drops the previous phase's
 * subscriptions, and then subscribes its own handlers and labels. PrepareToShowForExercise must be
 * called first: it loads the exercise data and chooses between re-confirming an unconfirmed
 * PreviousRange and free setup. The on-screen commands run whichever action delegate the current
 * phase has stored.
 */
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.Wpf;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.GameController;
using Galroza.Services.GameController.Common;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    /// <seealso cref="Prism.Mvvm.BindableBase" />
    /// <seealso cref="System.IDisposable" />
    public class SetStaticPositionViewModel
        : BindableBase, IDisposable
    {
        /// <summary>
        /// Read for the live motor position: when continue is pressed in setup mode, and before a
        /// test rep to decide whether a move is needed.
        /// </summary>
        private readonly IPositionSource _positionSource;
        private readonly IControllerWrapperEvents _gameController;
        private readonly IMotorControllerState _motorControllerState;
        private readonly IMotorController _motorController;

        /// <summary>
        /// Bounds the movement buttons in setup mode: forward drives toward EndPosition and back
        /// drives toward StartPosition.
        /// </summary>
        private RangeOfMotion MachineConstraints { get; }

        private string _backButtonText;


        /// <summary>
        /// Cached once, so each phase subscribes to the same source and only swaps the subscription
        /// stored beside it.
        /// </summary>
        private IObservable<EventPattern<GamepadButtonEventArgs>> _backPressedObservable;
        private IDisposable _backPressedSubscription;

        private string _continueButtonText;
        private IObservable<EventPattern<GamepadButtonEventArgs>> _continuePressedObservable;
        private IDisposable _continuePressedSubscription;

        /// <summary>
        /// Created together in CreateMovementSubscriptions and disposed together in
        /// DisposeMovementSubscriptions, so manual movement is live only during setup mode.
        /// </summary>
        private IDisposable _decreaseSpeedSubscription;
        private IDisposable _increaseSpeedSubscription;
        private IDisposable _moveBackwardSubscription;
        private IDisposable _moveForwardSubscription;

        private bool _continueButtonVisible;
        private bool _backButtonVisible;


        private const string ConfirmPositionText = "Confirm";
        private const string CancelSettingPositionsText = "Exit";

        private string _promptStatusText;
        private string _promptSubText;


        /// <summary>
        /// Set from the exercise's StaticPositionNote and shown as the sub-prompt in setup mode.
        /// </summary>
        private string PositionNote { get; set; }
        private bool _instructionsVisible;
        private Uri _instructionsAddress;
        private List<Tuple<string, string>> _machineSetup;

        private Orientation _metronomeOrientation;
        private bool _metronomePositionsReversed;

        public SetStaticPositionViewModel(IMotorControllerState motorControllerState, IMotorController motorController,
            IControllerWrapperEvents gameController, IPositionSource positionSource, RangeOfMotion machineConstraints,
            bool shouldAutoplay)
        {
            MachineConstraints = machineConstraints;
            _motorControllerState = motorControllerState;
            _motorController = motorController;
            _gameController = gameController;
            _positionSource = positionSource;
            ShouldAutoplay = shouldAutoplay;

            // Must run before any phase subscribes, because ContinueButtonSubscription and
            // BackButtonSubscription subscribe to these fields.
            InitializeGameControllerObservables();

            // The three range commands call through nullable action fields, so a press before any
            // phase has assigned them does nothing.
            CancelCommand = new DelegateCommand(Cancel);
            ConfirmRangeCommand = new DelegateCommand(() => _confirmRangeAction?.Invoke());
            ChangeRangeCommand = new DelegateCommand(() => _changeRangeAction?.Invoke());
            PerformTestCommand = new DelegateCommand(() => _testRepAction?.Invoke());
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
        /// Shared teardown for Dispose, Cancel and hiding the view. It removes movement and button
        /// subscriptions and tells the controller it is no longer needed. The stored phase actions
        /// are left unchanged.
        /// </summary>
        private void ClearAllTheThings()
        {
            DisposeMovementSubscriptions();
            ClearContinueButtonSubscription();
            ClearBackButtonSubscription();

            _gameController.IsNeeded = false;
        }

        private void InitializeGameControllerObservables()
        {
            _continuePressedObservable = _gameController.ContinuePressed();
            _backPressedObservable = _gameController.BackPressed();
        }



        /// <summary>
        /// Setup phase: the movement buttons jog the motor, continue captures the current position,
        /// and back leaves the whole flow.
        /// </summary>
        private void EnterSetupMode()
        {
            InitPhaseAsBlank();

            InSetupMode = true;


            PromptStatusText = "Set Static Position";
            PromptSubText = PositionNote;

            CreateMovementSubscriptions();
            // The position is read when continue is pressed, not when setup starts, so it reflects
            // wherever the user has jogged the motor.
            ContinueButtonSubscription(ConfirmPositionText, () =>
            {
                // User has finalized their chosen position, let's remember it
                SelectedPosition = (decimal)_positionSource.Position;

                EnterConfirmationMode();
            });
            BackButtonSubscription(CancelSettingPositionsText, Cancel);
        }

        private Action _confirmRangeAction;
        private Action _changeRangeAction;
        private Action _testRepAction;


        /// <summary>
        /// Confirmation phase for a newly chosen position. It returns at once if nothing was
        /// selected. The same confirm and change actions are wired to both the on-screen commands
        /// and the gamepad buttons.
        /// </summary>
        private void EnterConfirmationMode()
        {
            if (!SelectedPosition.HasValue) { return; }
            InitPhaseAsBlank();
            InSetupMode = false;
            InConfirmationMode = true;

            ConfirmationText = "Confirm that you've followed the GALROZA recommended guidelines and that this position is safe.";
            
            IsChangeRangeButtonVisible = true;
            IsConfirmRangeButtonVisible = true;
            IsTestRepButtonVisible = true;

            // SelectedPosition is read when the lambda runs. After the rep finishes, this phase is
            // entered again through EnterConfirmationMode.
            _testRepAction = () => SetupTestRep(EnterConfirmationMode, SelectedPosition.Value);

            _confirmRangeAction = () =>
            {
                ShouldAutoplay = false;

                 // The start and end of the range are both the chosen point. For example, a
                 // selection of 12.5 yields RangeOfMotion(12.5, 12.5).
                 Configured?.Invoke(this, new PositionsSetEventArgs(
                    new RangeOfMotion(SelectedPosition.Value, SelectedPosition.Value)));
            };
            
            // Clearing the selection before re-entering setup means a stale value cannot be
            // confirmed later.
            _changeRangeAction = () =>
            {
                SelectedPosition = null;
                EnterSetupMode();
            };


            ContinueButtonSubscription("Confirm Position", _confirmRangeAction);
            BackButtonSubscription("Change Position", _changeRangeAction);
        }

        /// <summary>
        /// Starts a test rep as async void, so exceptions other than cancellation are not observed
        /// by any caller. It removes every input subscription so only the test rep command stays
        /// active. It then makes that command a stop action, which cancels this run's token,
        /// soft-stops the motor and calls onFinished directly.
        /// </summary>
        private async void SetupTestRep(Action onFinished, decimal position)
        {
            InConfirmationMode = false;
            DisposeMovementSubscriptions();
            ClearContinueButtonSubscription();
            ClearBackButtonSubscription();
            IsInTestRep = true;
            // Must be assigned before PerformTestRep runs, because PerformTestRep reads the token
            // from this field.
            _testRepCts = new CancellationTokenSource();
            // The stop lambda captures this local, so it cancels this run's source even if a later
            // rep replaces _testRepCts.
            var testRepCts = _testRepCts;
            _testRepAction = () =>
            {
                testRepCts.Cancel();
                IsInTestRep = false;
                _motorController.SoftStop();
                onFinished();
            };
            IsConfirmRangeButtonVisible = false;
            IsChangeRangeButtonVisible = false;

            await PerformTestRep(position, onFinished);
        }

        public bool BackButtonVisible
        {
            get => _backButtonVisible;
            set => SetProperty(ref _backButtonVisible, value);
        }

        private bool _isInTestRep;
        private bool _shouldAutoplay;
        private string _confirmationText;
        private RangeOfMotion _previousRange;
        private decimal? _selectedPosition;
        private bool _isChangeRangeButtonVisible;
        private bool _isConfirmRangeButtonVisible;
        private bool _isTestRepButtonVisible;
        private bool _testRepOnFirstStep;
        private bool _testRepOnSecondStep;
        private bool _testRepFirstStepFinished;
        private bool _testRepSecondStepFinished;
        private string _secondStepText;
        private CancellationTokenSource _testRepCts;

        /// <summary>
        /// Runs the rep in two steps. First it moves to the target when the target is more than
        /// 0.001 away. For example, current 10.0 and target 10.0005 skip the move, and the first
        /// step is still marked finished. Second, it counts the exert text down from 5 seconds at
        /// one-second intervals, pauses 500 ms and calls onFinished. Each delay observes the token,
        /// so a stop press ends the sequence at the next await.
        /// </summary>
        private async Task PerformTestRep(decimal positionToTest, Action onFinished)
        {
            var token = _testRepCts.Token;
            SecondStepText = "Exert";

            // Clears the prompts and hands control back to the phase that started the rep.
            void GracefulStop()
            {
                PromptStatusText = "";
                PromptSubText = "";
                onFinished();
            }



            try
            {
                var currentPosition = (decimal)_positionSource.Position;
                const decimal buffer = 0.001M;
                if (Math.Abs(currentPosition - positionToTest) > buffer)
                {
                    var distance = SpeedCalculations.CalculateDistance(positionToTest, currentPosition);
                    // Speed comes from MovementModeUtils using the distance, 6.0M and the motor's
                    // MaxInchesPerSecond.
                    var speedToMove = (Galroza.Screens.ExerciseScreen.MovementMode.MovementModeUtils.CalculateSpeedToMove(distance, 6.0M, _motorController.MaxInchesPerSecond));

                    TestRepOnFirstStep = true;
                    await Task.Delay(1000, token);
                    // GuaranteedMove receives no token, so a stop pressed during the move is only
                    // noticed once the call returns.
                    var movedSuccessfully = await _motorController.GuaranteedMove(_motorControllerState, positionToTest, speedToMove);
                    // When the rep was cancelled during the move, the stop action has already
                    // called onFinished, so the method returns without repeating it.
                    if (token.IsCancellationRequested) { return; }
                    if (!movedSuccessfully)
                    {
                        GracefulStop();
                        return;
                    }
                }

                TestRepOnFirstStep = false;
                TestRepOnSecondStep = true;
                TestRepFirstStepFinished = true;
                SecondStepText = "Exert for 5 Seconds";
                await Task.Delay(1000, token);

                SecondStepText = "Exert for 4 Seconds";
                await Task.Delay(1000, token);

                SecondStepText = "Exert for 3 Seconds";
                await Task.Delay(1000, token);

                SecondStepText = "Exert for 2 Seconds";
                await Task.Delay(1000, token);

                SecondStepText = "Exert for 1 Second";
                await Task.Delay(1000, token);

                SecondStepText = "Exert: Done";
                TestRepSecondStepFinished = true;

                TestRepOnSecondStep = false;

                await Task.Delay(500, token);

                GracefulStop();
            }
            catch (TaskCanceledException) { if (!token.IsCancellationRequested) { GracefulStop(); } }
        }


        /// <summary>
        /// Used by CancelCommand and by the back button in setup mode. Teardown happens before the
        /// event is raised, so listeners see the subscriptions already released.
        /// </summary>
        private void Cancel()
        {
            ClearAllTheThings();
            Cancelled?.Invoke(this, new EventArgs());
        }



        /// <summary>
        /// The derived start and end properties have no backing fields, so their change
        /// notifications are raised here to refresh bindings.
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
        /// Every phase entry goes through this method, so no subscription from an earlier phase can
        /// fire into the new one. It resets all mode flags, button visibilities, prompts and
        /// labels, with "----" as the placeholder. The stored action delegates are left unchanged.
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
        /// Clears the previous subscription first, so at most one continue handler is active. The
        /// handler runs callToMake on every press until it is replaced or cleared.
        /// </summary>
        private void ContinueButtonSubscription(string buttonLabel, Action callToMake)
        {
            ClearContinueButtonSubscription();
            ContinueButtonText = buttonLabel;
            ContinueButtonVisible = true;
            _continuePressedSubscription = _continuePressedObservable
                .Subscribe(args => { callToMake(); });
        }



        /// <summary>
        /// Back button counterpart of ContinueButtonSubscription: the old handler is removed, then
        /// the label, visibility and new handler are set.
        /// </summary>
        private void BackButtonSubscription(string buttonLabel, Action callToMake)
        {
            ClearBackButtonSubscription();
            BackButtonText = buttonLabel;
            BackButtonVisible = true;
            _backPressedSubscription = _backPressedObservable
                .Subscribe(args => { callToMake(); });
        }


        public string MachineImage
        {
            get => _machineImage;
            set => SetProperty(ref _machineImage, value);
        }


        public event EventHandler<PositionsSetEventArgs> Configured;
        public event EventHandler<EventArgs> Cancelled;


        /// <summary>
        /// Showing the view only marks the controller as needed and does not recreate phase
        /// subscriptions, which are created only when a phase is entered. Hiding runs the full
        /// teardown.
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


        #region Subscription Management

        /// <summary>
        /// Disposes the handler, hides the button and restores the placeholder label. The field
        /// keeps its reference, so a later Dispose call reaches the same subscription again.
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
        /// MotorCanMove is set before UpdateSpeedLabel, so the label shows the current speed
        /// percentage instead of the placeholder.
        /// </summary>
        private void CreateMovementSubscriptions()
        {
            _moveForwardSubscription = _gameController.MoveToPointViaButton(_motorController, ButtonType.Forward,
                MachineConstraints.EndPosition);
            _moveBackwardSubscription = _gameController.MoveToPointViaButton(_motorController, ButtonType.Back,
                MachineConstraints.StartPosition);

            // UpdateSpeedLabel is passed as the callback so that speed changes made through the
            // controller refresh the label.
            _increaseSpeedSubscription = _gameController.IncreaseSpeed(_motorController, UpdateSpeedLabel);
            _decreaseSpeedSubscription = _gameController.DecreaseSpeed(_motorController, UpdateSpeedLabel);


            MotorCanMove = true;
            UpdateSpeedLabel();

            ChangePositionText = "Position";
        }

        /// <summary>
        /// F0 rounds to whole numbers, so a Percentage of 37.6 shows as "Speed (38%)". The label
        /// shows "----" whenever the motor cannot move.
        /// </summary>
        private void UpdateSpeedLabel()
        {
            ChangeSpeedText = MotorCanMove ? $"Speed ({_motorController.Speed.Percentage:F0}%)" : "----";
        }

        /// <summary>
        /// Reverse of CreateMovementSubscriptions. MotorCanMove is cleared before the label update,
        /// so the speed label falls back to "----".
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



        #endregion

        #region User Control Properties

        public ICommand CancelCommand { get; set; }


        public string PromptStatusText
        {
            get => _promptStatusText;
            set => SetProperty(ref _promptStatusText, value);
        }

        public string PromptSubText
        {
            get => _promptSubText;
            set => SetProperty(ref _promptSubText, value);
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

        public ICommand PerformTestCommand { get; set; }

        public ICommand ConfirmRangeCommand { get; set; }
        public ICommand ChangeRangeCommand { get; set; }



        public Orientation MetronomeOrientation
        {
            get => _metronomeOrientation;
            set => SetProperty(ref _metronomeOrientation, value);
        }

        public bool MetronomePositionsReversed
        {
            get => _metronomePositionsReversed;
            set => SetProperty(ref _metronomePositionsReversed, value);
        }



        private bool _motorCanMove;
        private string _changeSpeedText;
        private string _changePositionText;
        private string _machineImage;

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

        private MetronomeDimensions _metronomeDimensions;
        private MachineImageDimensions _machineImageDimensions;




        private bool _inSetupMode;
        private bool _inConfirmationMode;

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

        #endregion

        /// <summary>
        /// Loads per-exercise display data and then picks the first phase. The instructions video
        /// is looked up with the "Static" mode suffix and shown only when a file exists. A missing
        /// MachineConfiguration throws after the instructions and image have already been set.
        /// </summary>
        internal void PrepareToShowForExercise(ExerciseConfiguration exercise)
        {
            string exerciseMode = "Static";
            string videoFilename = SharedSetPositionsLogic.DetermineFilename(exercise, exerciseMode);
            if (videoFilename != null)
            {
                InstructionsAddress = new Uri(videoFilename);
                InstructionsVisible = true;
            }

            MachineImage = SharedSetPositionsLogic.BuildMachineImagePath(exercise);

            var machineConfig = exercise.MachineConfiguration ?? throw new ArgumentNullException("exercise.MachineConfiguration cannot be null for setting positions!");

            // The setup tuples are copied into a new list, so the view binds to its own
            // collection.
            MachineSetup = machineConfig.MachineSetupDescription.Select(tuple => Tuple.Create(tuple.Item1, tuple.Item2)).ToList();
            PositionNote = exercise.StaticPositionNote;
            Warning = exercise.Warning;

            MetronomeOrientation = machineConfig.IsMetronomeHorizontal ? Orientation.Horizontal : Orientation.Vertical;
            MetronomePositionsReversed = machineConfig.ReverseNumbers;

            MetronomeDimensions = machineConfig.Dimensions();
            MachineImageDimensions = machineConfig.ImageDimensions();

            // Clears any earlier selection, so EnterConfirmationMode cannot reuse a position from
            // a previous showing.
            SelectedPosition = null;
            DecideFirstPhase();
        }

        /// <summary>
        /// Re-confirmation is offered only when a previous range exists and has not been confirmed.
        /// Otherwise the user sets a new position.
        /// </summary>
        private void DecideFirstPhase()
        {
            if ((PreviousRange != null) && (!PreviousRangeWasConfirmed))
            {
                SetupConfirmPreviousRange();
            }
            else
            {
                EnterSetupMode();
            }
        }

        /// <summary>
        /// Confirmation phase for an existing range. It subscribes no gamepad buttons, so only the
        /// on-screen commands act here. The test rep targets PreviousRange.StartPosition and
        /// returns to this same phase. Confirming raises Configured with PreviousRange unchanged.
        /// </summary>
        private void SetupConfirmPreviousRange()
        {
            InitPhaseAsBlank();
            InSetupMode = false;
            InConfirmationMode = true;

            ConfirmationText = "GALROZA requires that you re-confirm the position for this exercise. Validate your position and confirm below.";
            IsChangeRangeButtonVisible = true;
            IsConfirmRangeButtonVisible = true;
            IsTestRepButtonVisible = true;

            _testRepAction = () => SetupTestRep(SetupConfirmPreviousRange, PreviousRange.StartPosition);

            _confirmRangeAction = () =>
            {
                ShouldAutoplay = false;
                Configured?.Invoke(this, new PositionsSetEventArgs(PreviousRange));
            };

            _changeRangeAction = () =>
            {
                SelectedPosition = null;
                EnterSetupMode();
            };           
        }

        public bool IsInTestRep
        {
            get => _isInTestRep;
            set => SetProperty(ref _isInTestRep, value);
        }

        public string ConfirmationText
        {
            get => _confirmationText;
            set => SetProperty(ref _confirmationText, value);
        }

        /// <summary>
        /// Starts from the constructor argument and is cleared in both confirm actions. The setter
        /// is private.
        /// </summary>
        public bool ShouldAutoplay
        {
            get => _shouldAutoplay;
            private set => SetProperty(ref _shouldAutoplay, value);
        }

        public decimal? SelectedPosition
        {
            get => _selectedPosition;
            set => SetProperty(ref _selectedPosition, value);

        }

        /// <summary>
        /// Set from outside this class and read only by DecideFirstPhase.
        /// </summary>
        internal bool PreviousRangeWasConfirmed
        {
            get; set;
        }

        /// <summary>
        /// Set by PerformTestRep to mark the move step as in progress. It stays false when no move
        /// is needed.
        /// </summary>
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

        public bool TestRepFirstStepFinished
        {
            get => _testRepFirstStepFinished;
            set => SetProperty(ref _testRepFirstStepFinished, value);
        }

        

        /// <summary>
        /// Set once the countdown reaches "Exert: Done". It is not reset by InitPhaseAsBlank or
        /// SetupTestRep.
        /// </summary>
        public bool TestRepSecondStepFinished
        {
            get => _testRepSecondStepFinished;
            set => SetProperty(ref _testRepSecondStepFinished, value);
        }

        /// <summary>
        /// Updated once per second during the countdown, from "Exert for 5 Seconds" down to "Exert:
        /// Done".
        /// </summary>
        public string SecondStepText
        {
            get => _secondStepText;
            set => SetProperty(ref _secondStepText, value);
        }

        public string Warning
        {
            get => _warning;
            set => SetProperty(ref _warning, value);
        }

        private string _warning;
    }



}
