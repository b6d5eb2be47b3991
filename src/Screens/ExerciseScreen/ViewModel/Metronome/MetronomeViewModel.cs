/*
 * Mirrors a MotorControlExerciseViewModel for the metronome display. The constructor copies the
 * parent's movement mode, event accumulator, protocol, machine end position, motor speed and
 * position source. A PropertyChanged handler then keeps protocol, movement mode, speed and
 * position source in step. Accumulator events show or hide a pause box with a waiting time, while
 * the speed text and its visibility come from the motor speed and the movement mode. Dispose
 * detaches from the parent, the accumulator and the movement mode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using JetBrains.Annotations;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.ViewModel.Metronome
{
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public class MetronomeViewModel : BindableBase, IDisposable
    {
        private readonly MotorControlExerciseViewModel _parentViewModel;
        private IProtocol _protocol;
        private IPositionSource _positionSource;
        private MovementMode.IUserInterface _movementMode;
        private IEventStreamAccumulatorOutput _eventStream;
        private decimal _machineMaxPosition;
        private bool _pauseBoxVisible;
        private TimeSpan _waitingTime;
        private bool _movingBoxVisible;
        private string _movingReason;
        private bool _movingIsWarning;

        public MetronomeViewModel(MotorControlExerciseViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel;
            // From here the parent's event references this instance until Dispose removes the
            // handler.
            _parentViewModel.PropertyChanged += ParentViewModelOnPropertyChanged;

            MovementMode = _parentViewModel.MovementMode;
            EventStream = _parentViewModel.Accumulator;
            Protocol = _parentViewModel.Protocol;
            // The machine end position is copied once; the parent handler below never refreshes
            // it.
            MachineMaxPosition = _parentViewModel.MachineConstraints.EndPosition;
            MotorSpeed = _parentViewModel.MotorSpeed;
            PositionSource = _parentViewModel.PositionSource;
        }

        private void ParentViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // This matches on this class's own property names through nameof, so it reacts only
            // when the parent raises those same names.
            switch (args.PropertyName)
            {
                case nameof(Protocol):
                    Protocol = _parentViewModel.Protocol;
                    break;
                case nameof(MovementMode):
                    MovementMode = _parentViewModel.MovementMode;
                    break;
                case nameof(MotorSpeed):
                    MotorSpeed = _parentViewModel.MotorSpeed;
                    // MotorSpeed is a plain auto-property with no notification, so the text
                    // derived from it is raised by hand.
                    RaisePropertyChanged(nameof(DisplayedSpeed));
                    break;
                case nameof(PositionSource):
                    PositionSource = _parentViewModel.PositionSource;
                    break;
            }
        }

        private MovementSpeed MotorSpeed { get; set; }

        public IProtocol Protocol
        {
            get => _protocol;
            set => SetProperty(ref _protocol, value);
        }

        public IPositionSource PositionSource
        {
            get => _positionSource;
            set => SetProperty(ref _positionSource, value);
        }

        public MovementMode.IUserInterface MovementMode
        {
            get => _movementMode;
            // The setter detaches from the old mode before replacing it and attaches to the new
            // one. Reassigning the same instance still leaves exactly one subscription. It raises
            // unconditionally, together with SpeedVisible, which reads the mode.
            set
            {
                RemoveMovementModeListeners();
                _movementMode = value;
                AddMovementModeListeners();
                RaisePropertyChanged(nameof(MovementMode));
                RaisePropertyChanged(nameof(SpeedVisible));
            }
        }

        private void AddMovementModeListeners()
        {
            if (MovementMode != null)
            {
                MovementMode.PropertyChanged += MovementModeOnPropertyChanged;
            }
        }

        private void RemoveMovementModeListeners()
        {
            if (MovementMode != null)
            {
                MovementMode.PropertyChanged -= MovementModeOnPropertyChanged;
            }
        }

        private void MovementModeOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                // Only the mode's SpeedVisible is forwarded; other property changes are ignored.
                case nameof(MovementMode.SpeedVisible):
                    RaisePropertyChanged(nameof(SpeedVisible));
                    break;
            }
        }

        /// <summary>
        /// This setter is write-only. It detaches from the current stream, replaces it only when
        /// the value differs, then attaches to whatever stream is now held. Setting the same stream
        /// twice leaves a single handler, and setting null leaves none.
        /// </summary>
        private IEventStreamAccumulatorOutput EventStream
        {
            set
            {
                if (_eventStream != null)
                {
                    _eventStream.OnEventData -= EventStreamOnOnEventData;
                }

                if (_eventStream != value)
                {
                    _eventStream = value;
                    RaisePropertyChanged(nameof(EventStream));
                }

                if (_eventStream != null)
                {
                    _eventStream.OnEventData += EventStreamOnOnEventData;
                }
            }
        }


        public decimal MachineMaxPosition
        {
            get => _machineMaxPosition;
            set => SetProperty(ref _machineMaxPosition, value);
        }

        /// <summary>
        /// A pause shows the box and reads AdditionalData as seconds. Stopped, contracting,
        /// releasing and rep-completed events hide the box. Any other event type leaves it as it
        /// is.
        /// </summary>
        private void EventStreamOnOnEventData(object sender, EventStreamData eventStreamData)
        {
            switch (eventStreamData.Type)
            {
                case MotorControllerEventType.Pause:
                    PauseBoxVisible = true;
                    WaitingTime = TimeSpan.FromSeconds(eventStreamData.AdditionalData.Value);
                    break;
                case MotorControllerEventType.Stopped:
                case MotorControllerEventType.Contracting:
                case MotorControllerEventType.Releasing:
                case MotorControllerEventType.RepCompleted:
                    PauseBoxVisible = false;
                    break;
            }
        }

        /// <summary>
        /// Hides the box directly, without waiting for a hiding event from the stream.
        /// </summary>
        public void HidePauseBox()
        {
            PauseBoxVisible = false;
        }

        public bool PauseBoxVisible
        {
            get => _pauseBoxVisible;
            set => SetProperty(ref _pauseBoxVisible, value);
        }

        public TimeSpan WaitingTime
        {
            get => _waitingTime;
            set => SetProperty(ref _waitingTime, value);
        }

        /// <summary>
        /// The moving box properties are not set anywhere in this class; it only stores and
        /// notifies the bound values.
        /// </summary>
        public bool MovingBoxVisible
        {
            get => _movingBoxVisible;
            set => SetProperty(ref _movingBoxVisible, value);
        }

        public string MovingReason
        {
            get => _movingReason;
            set => SetProperty(ref _movingReason, value);
        }

        public bool MovingIsWarning
        {
            get => _movingIsWarning;
            set => SetProperty(ref _movingIsWarning, value);
        }

        /// <summary>
        /// The '#.##' format turns a percentage of 75.5 into 'Speed (75.5%)' and 50 into 'Speed
        /// (50%)'.
        /// </summary>
        [UsedImplicitly]
        public string DisplayedSpeed => $"Speed ({MotorSpeed.Percentage:#.##}%)";

        /// <summary>
        /// This is false when no movement mode is set.
        /// </summary>
        [UsedImplicitly]
        public bool SpeedVisible => MovementMode?.SpeedVisible ?? false;

        /// <summary>
        /// Undoes the subscriptions made in the constructor and in the two setters, removing the
        /// movement mode listener last.
        /// </summary>
        public void Dispose()
        {
            _parentViewModel.PropertyChanged -= ParentViewModelOnPropertyChanged;
            if (_eventStream != null)
            {
                _eventStream.OnEventData -= EventStreamOnOnEventData;
            }

            RemoveMovementModeListeners();
        }
    }
}
