/*
 * Drives the automatic force-calibration screen. It watches motor-controller and load-cell state
 * to decide when calibration may start, moves the machine to its extended position, and then hands
 * off to a countdown before taring. CalibrateCommand runs PerformCalibration, which disables both
 * commands, drives the motor with GuaranteedMove and, on success, raises ShowCalibrationCountdown.
 * FinishCalibration then tares the force cell, marks the shared calibration detector as calibrated
 * and re-enables the commands. The three CalibrationStep objects are built once and mutated in
 * place for each run, and Dispose detaches the state-change handlers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Galroza.Data.Domain;
using Galroza.Data.Wpf;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Services.FilePaths;
using Galroza.Services.ForceCell.Calibration;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Statistics;
using Prism.Commands;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.Calibration.Auto
{
    public class CalibrationViewModel : BindableBase
    {
        private string _step1;
        private bool _initialInstructionsVisible;
        private bool _cancelable;
        private readonly IExerciseMetrics _forceCell;
        private readonly RangeOfMotion _machineConstraints;
        /// <summary>
        /// Cached result of Device != null &amp;&amp; IsReady, refreshed by UpdateCalibrationOk.
        /// PerformCalibration returns at once while it is false, and unlike ReadyToCalibrate it
        /// does not look at the load cell or Cancelable.
        /// </summary>
        private bool _okToCalibrate;
        private CalibrationStep _movingStep;
        private CalibrationStep _taringStep;
        private readonly GlobalStateCalibrationDetector _calibrationState;
        private CalibrationStep _completedStep;
        private bool _stepsVisible;
        private bool _instructionsVisible;
        private Uri _instructionsAddress;
        private Orientation _metronomeOrientation;
        private bool _metronomePositionsReversed;
        private string _machineImage;
        private MetronomeDimensions _metronomeDimensions;
        private MachineImageDimensions _machineImageDimensions;

        public CalibrationViewModel(
            ILoadCellState loadCellState,
            IMotorControllerState motorControllerState,
            ExerciseConfiguration exerciseConfiguration,
            IExerciseMetrics forceCell,
            RangeOfMotion machineConstraints)
        {
            MotorControllerState = motorControllerState;
            ExerciseConfiguration = exerciseConfiguration;
            MotorControllerState.PropertyChanged += MotorControllerStateOnPropertyChanged;
            FillInSteps(exerciseConfiguration.MachineType);
            CalibrateCommand = new DelegateCommand(async() =>
            {
                InitialInstructionsVisible = false;
                await PerformCalibration();
            }, () => ReadyToCalibrate);
            InitialInstructionsVisible = true;
            CancelCommand = new DelegateCommand(
                () => { Cancelled?.Invoke(this, new EventArgs()); }, () => Cancelable);
            // Assigned only after both commands exist, because the Cancelable setter calls
            // RaiseCanExecuteChanged on each and would throw on a null command.
            Cancelable = true;
            _forceCell = forceCell;
            _machineConstraints = machineConstraints;
            // This is an explicit cast, so the load cell's CalibrationDetector must be a
            // GlobalStateCalibrationDetector or construction fails with InvalidCastException.
            _calibrationState = (GlobalStateCalibrationDetector)loadCellState.CalibrationDetector;
            LoadCellState = loadCellState;
            LoadCellState.PropertyChanged += LoadCellStateOnPropertyChanged;
            PrepareVideoAndMetronomeInfo(ExerciseConfiguration);

            // Seeds _okToCalibrate from the current motor state, since the change handler only
            // refreshes it on later events. CreateSteps then builds the step objects that
            // PerformCalibration and ResetSteps mutate.
            UpdateCalibrationOk();
            CreateSteps();
        }

        /// <summary>
        /// Only IsReady is handled; re-raising ReadyToCalibrate and CanExecuteChanged lets a bound
        /// calibrate button follow the load cell's readiness.
        /// </summary>
        private void LoadCellStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ILoadCellState.IsReady):
                    RaisePropertyChanged(nameof(ReadyToCalibrate));
                    CalibrateCommand.RaiseCanExecuteChanged();
                    break;
            }
        }

        private ILoadCellState LoadCellState { get; }

        private void FillInSteps(MachineType machineType)
        {
            Step1 = machineType == MachineType.Omni ? "Remove hands from handles" : "Remove hands and feet from machine";
        }

        private void MotorControllerStateOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(IMotorControllerState.Device):
                case nameof(IMotorControllerState.IsReady):
                    RaisePropertyChanged(nameof(ReadyToCalibrate));
                    CalibrateCommand.RaiseCanExecuteChanged();
                    break;
            }
            // Runs for every motor-controller property change, not just Device and IsReady, so the
            // cached flag tracks the latest state.
            UpdateCalibrationOk();
        }

        /// <summary>
        /// Detaches from both state objects; until this is called they hold references to this
        /// instance and keep driving its command refreshes.
        /// </summary>
        public void Dispose()
        {
            MotorControllerState.PropertyChanged -= MotorControllerStateOnPropertyChanged;
            LoadCellState.PropertyChanged -= LoadCellStateOnPropertyChanged;
        }

        /// <summary>
        /// All five conditions must hold. Cancelable is false while a run is in progress, so this
        /// also blocks a second run from starting. The LoadCellState null check covers any
        /// evaluation before the constructor assigns it.
        /// </summary>
        public bool ReadyToCalibrate => MotorControllerState.Device != null && MotorControllerState.IsReady && Cancelable && LoadCellState != null && LoadCellState.IsReady;

        public DelegateCommand CalibrateCommand { get; }

        public string Step1
        {
            get => _step1;
            set => SetProperty(ref _step1, value);
        }

        public bool InitialInstructionsVisible
        {
            get => _initialInstructionsVisible;
            set => SetProperty(ref _initialInstructionsVisible, value);
        }

        private IMotorControllerState MotorControllerState { get; }

        private ExerciseConfiguration ExerciseConfiguration { get; }

        public DelegateCommand CancelCommand { get; set; }

        public event EventHandler Cancelled;
        public event EventHandler ShowCalibrationCountdown;

        private void CreateSteps()
        {
            var extendedPosition = GetExtendedPosition(ExerciseConfiguration.MachineType, _machineConstraints);
            // Example: an Omni whose range ends at 35 gets the text Move to Position 35".
            MovingStep = new CalibrationStep {IconType = IconType.None, Text = $"Move to Position {extendedPosition}\""};
            TaringStep = new CalibrationStep {IconType = IconType.None, Text = "Calibrate Force"};
            CompletedStep = new CalibrationStep {IconType = IconType.None, Text = ""};
        }

        /// <summary>
        /// Restores the icons and texts for a new run by mutating the existing step objects rather
        /// than replacing them, so the property setters are not called again.
        /// </summary>
        private void ResetSteps()
        {
            var extendedPosition = GetExtendedPosition(ExerciseConfiguration.MachineType, _machineConstraints);
            UpdateStep(MovingStep, IconType.None, $"Move to Position {extendedPosition}\"");
            UpdateStep(TaringStep, IconType.None, "Calibrate Force");
            UpdateStep(CompletedStep, IconType.None);
        }

        /// <summary>
        /// Gates both commands, CancelCommand directly and CalibrateCommand through
        /// ReadyToCalibrate, so every change raises CanExecuteChanged on both.
        /// </summary>
        private bool Cancelable
        {
            get => _cancelable;
            set
            {
                _cancelable = value;
                CancelCommand.RaiseCanExecuteChanged();
                CalibrateCommand.RaiseCanExecuteChanged();
            }
        }

        private void UpdateCalibrationOk()
        {
            _okToCalibrate =
                MotorControllerState.Device != null &&
                MotorControllerState.IsReady;
        }

        /// <summary>
        /// Runs the motor half of a calibration. It locks out cancel and restart, shows the steps,
        /// halts current motion with SoftStop, then awaits GuaranteedMove to the extended position
        /// at the device's maximum speed for both arguments. A false result returns the screen to
        /// its starting state. Success marks the move done and taring as next, then raises
        /// ShowCalibrationCountdown, leaving Cancelable false until FinishCalibration runs.
        /// </summary>
        private async Task PerformCalibration()
        {
            if (!_okToCalibrate)
            {
                return;
            }
            Cancelable = false;
            ResetSteps();
            
            StepsVisible = true;
            var device = MotorControllerState.Device;
            var extendedPosition = GetExtendedPosition(ExerciseConfiguration.MachineType, _machineConstraints);
            var fastSpeed = MovementSpeed.FromInchesPerSecond(device.MaxInchesPerSecond, device.MaxInchesPerSecond);
            UpdateStep(MovingStep, IconType.Next, $"Moving to Position {extendedPosition}\"");
            device.SoftStop();
            // Moving to extended position
            var complete = await MotorControllerState.Device.GuaranteedMove(
                MotorControllerState, extendedPosition, fastSpeed);
            // Undoes every change the run made so the user can start again from the initial
            // instructions.
            if (!complete)
            {
                ResetSteps();
                UpdateCalibrationOk();
                StepsVisible = false;
                InitialInstructionsVisible = true;
                Cancelable = true;
                return;
            }

            UpdateStep(MovingStep, IconType.Done);
            UpdateStep(TaringStep, IconType.Next);
            ShowCalibrationCountdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Completes what PerformCalibration started: tares the force cell, shows the finished
        /// steps for two seconds, then hides them, sets the shared IsCalibrated flag and re-enables
        /// the commands.
        /// </summary>
        public async Task FinishCalibration()
        {
            _forceCell.Tare();
            UpdateStep(TaringStep, IconType.Done, "Calibrated");
            UpdateStep(CompletedStep, IconType.Done, "Calibration Completed!");
            await Task.Delay(TimeSpan.FromSeconds(2));
            StepsVisible = false;
            _calibrationState.IsCalibrated = true;
            Cancelable = true;
        }


        /// <summary>
        /// Always changes the icon, but changes the text only when it is non-null. ResetSteps
        /// passes no text for CompletedStep, so that step keeps its last text.
        /// </summary>
        private static void UpdateStep(CalibrationStep step, IconType icon, string text = null)
        {
            step.IconType = icon;
            if (text != null)
            {
                step.Text = text;
            }
        }

        /// <summary>
        /// Alpha and any unlisted machine type use the range's StartPosition as the extended
        /// position, while Omni uses EndPosition.
        /// </summary>
        private static decimal GetExtendedPosition(
            MachineType machineType,
            RangeOfMotion constraints)
            => machineType switch
            {
                MachineType.Alpha => constraints.StartPosition,
                MachineType.Omni => constraints.EndPosition,
                _ => constraints.StartPosition
            };

        public CalibrationStep MovingStep
        {
            get => _movingStep;
            set => SetProperty(ref _movingStep, value);
        }

        public CalibrationStep TaringStep
        {
            get => _taringStep;
            set => SetProperty(ref _taringStep, value);
        }

        public CalibrationStep CompletedStep
        {
            get => _completedStep;
            set => SetProperty(ref _completedStep, value);
        }

        public bool StepsVisible
        {
            get => _stepsVisible;
            set => SetProperty(ref _stepsVisible, value);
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

        public bool ShouldAutoplay { get; }

        /// <summary>
        /// Sets the optional instructions video and the metronome layout. InstructionsVisible is
        /// turned on only when a video file is found. A null MachineConfiguration throws
        /// ArgumentNullException and aborts construction after MachineImage has already been set.
        /// </summary>
        private void PrepareVideoAndMetronomeInfo(ExerciseConfiguration exercise)
        {
            // video
            var filename = DetermineFilename(exercise);
            if (filename != null)
            {
                InstructionsAddress = new Uri(filename);
                InstructionsVisible = true;
            }

            // metronome
            MachineImage = SharedSetPositionsLogic.BuildMachineImagePath(exercise);

            var config = exercise.MachineConfiguration ??
                         throw new ArgumentNullException(
                             "exercise.MachineConfiguration cannot be null for setting positions!");
            MetronomeOrientation = config.IsMetronomeHorizontal ? Orientation.Horizontal : Orientation.Vertical;
            MetronomePositionsReversed = config.ReverseNumbers;
            MetronomeDimensions = config.Dimensions();
            MachineImageDimensions = config.ImageDimensions();
        }

        /// <summary>
        /// Looks for the machine-specific video under the writable media folder first, then under
        /// the application folder. A writable copy wins, and null means neither file exists.
        /// </summary>
        private static string DetermineFilename(ExerciseConfiguration exercise)
        {
            var filename = "Force Calibration - " + exercise.MachineType.FullName() + ".mp4";
            var writablePath = Path.Combine(Paths.WritablePath, "Media", "ExerciseInstructions", filename);
            if (File.Exists(writablePath))
            {
                return writablePath;
            }

            var readonlyPath = Path.Combine(Paths.ApplicationPath, "Media", "ExerciseInstructions", filename);
            return File.Exists(readonlyPath) ? readonlyPath : null;
        }
    }
}
