/*
 * Drives a motor controller through connecting, device discovery, readiness checks and recovery by
 * swapping a current state object and reacting to events from the device, the reading orchestrator
 * and power management. Initialize stores settings and calls BeginConnecting, which closes any
 * read sources and applies a StartingState; states then call back into DiscoverDevices,
 * DiscoveredDevices, ConnectToDevice, ConnectFailed, HardwareIsReady or NeedsUserIntervention.
 * Once hardware is found, RegisterReader wires the device, the reading orchestrator and the
 * event-stream orchestrator on the UI thread, and CheckForIssues chooses an alarm, E-stop,
 * home-finding or ready state. Device errors and read timeouts go through
 * NotifyAndBeginConnecting, which reconnects automatically unless the previous attempt was under 3
 * seconds earlier. One lock object guards state swaps, issue checks, reader registration and
 * reconnect throttling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.MotorController.States;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.ForceCell.MotorController
{
    /// <summary>
    /// Implements IHardwareStatus itself but delegates MainStatus, SubStatus and Status to
    /// whichever state is current; transitions happen only through its own methods, never through
    /// ApplyState.
    /// </summary>
    public class MotorControllerStateMachine : IHardwareStatus, INotifyPropertyChanged, IExceptionHappened, IBeginConnecting,
                                               IStartingStateCompatible, IIntervenable<IMotorController>,
                                               IMotorControllerState, IDisposable
    {
        /// <summary>
        /// Replaced only through the CurrentState setter, which moves event subscriptions to the
        /// new state and disposes the old one.
        /// </summary>
        private IHardwareStatus _currentState;
        /// <summary>
        /// Stays null until DiscoveredDevices runs; ConnectFailed treats a non-null enumerator as
        /// meaning there may be further candidates to try.
        /// </summary>
        private IEnumerator<string> _discoveredDevicesEnumerator;
        private bool _isReady;
        private HardwareConnectorSourcePair _connectorSourcePair;
        /// <summary>
        /// Makes ListenForPowerEvents attach its sleep and wake handlers only once.
        /// </summary>
        private bool _listeningForPowerEvents;
        private IMotorController _device;
        /// <summary>
        /// C# lock is reentrant on the same thread, so CheckForIssues can take it again while
        /// HardwareIsReady already holds it.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly IUiThreadInvoker _uiInvoker;
        private readonly EventStreamOrchestratorBuilder _eventStreamOrchestratorBuilder;
        private readonly ReadingOrchestratorBuilder<MotorControllerReadResult> _readingOrchestratorBuilder;
        private IMotorControllerAccumulator _accumulator;
        /// <summary>
        /// Filled by TryNextDevice and ConnectFailed, exposed through IIntervenable, and emptied by
        /// ClearFailures when the device becomes ready or an automatic reconnect starts.
        /// </summary>
        private readonly List<HardwareFindResult<IMotorController>> _connectionFailures =
            new List<HardwareFindResult<IMotorController>>();
        private ObservableCollection<ButtonDescription> _buttons;
        private IEventStreamOrchestrator _orchestrator;
        /// <summary>
        /// Counts timeout retries on the same source; ConnectFailed stops retrying at 3 and resets
        /// it to 0 when moving on to the next discovered device.
        /// </summary>
        private int _timeoutsWhileInitializing;
        public HardwareLogger OpsLogger => HardwareLogger.MotorController;
        /// <summary>
        /// With no state assigned, the machine reports Connecting.
        /// </summary>
        public ConnectivityStatus Status => _currentState?.Status ?? ConnectivityStatus.Connecting;

        internal DataSourceState SourceState { get; }
        DataSourceState IStartingStateCompatible.SourceState => SourceState;

        /// <summary>
        /// BeginConnecting sets this back to true every time, so switching it off only lasts until
        /// the next connect cycle starts.
        /// </summary>
        public bool AttemptToReconnectAutomatically { private get; set; } = true;
        /// <summary>
        /// Passed to Device.Initialize and to the mock controller when falling back to one.
        /// </summary>
        public decimal RetractedPosition { get; private set; }
        /// <summary>
        /// Becomes true the first time CheckForIssues reaches ReadyState and is never cleared here.
        /// </summary>
        internal bool ConnectedBefore { get; private set; }

        public event EventHandler<HardwareFindResult<IMotorController>> Connected;
        IEnumerable<HardwareFindResult<IMotorController>> IIntervenable<IMotorController>.ConnectionFailures =>
            _connectionFailures;

        private IDataReadWriteSource ConnectedSource { get; set; }
        private IPowerManagementHandler PowerHandler { get; }

        public bool IsRs232 { get; }

        /// <summary>
        /// Starts in EmptyState with the connector parser fixed to Scx11Source.ParseBuilder;
        /// nothing connects until Initialize runs.
        /// </summary>
        public MotorControllerStateMachine(IUiThreadInvoker uiInvoker, IJankLogger logger,
                                           EventStreamOrchestratorBuilder eventStreamOrchestratorBuilder,
                                           ReadingOrchestratorBuilder<MotorControllerReadResult>
                                               readingOrchestratorBuilder, DataSourceState sourceState,
                                           IPowerManagementHandler powerManagementHandler, bool isRs232)
        {
            _uiInvoker = uiInvoker;
            _eventStreamOrchestratorBuilder = eventStreamOrchestratorBuilder;
            _readingOrchestratorBuilder = readingOrchestratorBuilder;
            SourceState = sourceState;
            Logger = logger;
            ConnectorBuilderFunc = Scx11Source.ParseBuilder;
            EventAccumulator = new EventStreamAccumulator();
            // Assigning CurrentState writes to Logger, so Logger must be set before this line.
            CurrentState = new EmptyState();
            PowerHandler = powerManagementHandler;
            IsRs232 = isRs232;
            // The handler receives this machine, so it reads failures and drives states through
            // the members declared here.
            _interventionHandler = new InterventionHandler<IMotorController>(this);
        }

        public EventStreamAccumulator EventAccumulator { get; }

        /// <summary>
        /// Must run before any connection work: the accumulator has to be set before
        /// BeginConnecting, because CloseReadSources writes to _accumulator.MocoStats and throws
        /// NullReferenceException if it is null.
        /// </summary>
        public void Initialize(string rememberedPortName, decimal retractedPosition, IMotorControllerAccumulator accumulator,
                               bool allowsMockFallback = false)
        {
            RetractedPosition = retractedPosition;
            this.RememberedSource = rememberedPortName;
            AllowsMockFallback = allowsMockFallback;
            _accumulator = accumulator;

            // The task returned by BeginConnecting is not awaited, so Initialize returns while the
            // StartingState is still applying.
            BeginConnecting(false);
        }

        private bool AllowsMockFallback { get; set; }

        public IJankLogger Logger { get; }

        private IReadingOrchestrator ReadingOrchestrator { get; set; }
        private ITimeoutAware TimeoutOrchestrator { get; set; }

        /// <summary>
        /// Assigning the same instance does nothing; otherwise the old state is unsubscribed and
        /// disposed, the new one subscribed, its Buttons copied, and four property changes raised
        /// so bindings refresh.
        /// </summary>
        public IHardwareStatus CurrentState
        {
            get { return _currentState; }
            private set
            {
                lock(this._lockObject)
                {
                    if(this._currentState == value)
                        return;

                    if(this._currentState != null)
                    {
                        this._currentState.PropertyChanged -= CurrentStateOnPropertyChanged;
                        this._currentState.OnException -= NotifyExceptionFromState;

                        (this._currentState as IDisposable)?.Dispose();
                    }

                    this._currentState = value;

                    if(value != null)
                    {
                        this.Logger.AddLog("CURRENT STATE OF MOTOR CONTROLLER STATE MACHINE CHANGED TO AN INSTANCE OF: " + value.GetType().Name);
                        value.PropertyChanged += this.CurrentStateOnPropertyChanged;
                        value.OnException += this.NotifyExceptionFromState;
                        // Only copied when the state is swapped; a null value leaves the previous
                        // Buttons in place.
                        this.Buttons = value.Buttons;
                    }

                    this.NotifyPropertyChanged(nameof(this.MainStatus));
                    this.NotifyPropertyChanged(nameof(this.SubStatus));
                    this.NotifyPropertyChanged(nameof(this.CurrentState));
                    this.NotifyPropertyChanged(nameof(this.Status));
                }
            }
        }

        public bool IsReady
        {
            get { return _isReady; }
            private set
            {
                _isReady = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Rewraps the state's exception with the controller's logs in the message, keeping the
        /// original as the inner exception and the state as sender.
        /// </summary>
        private void NotifyExceptionFromState(object sender, NotifyExceptionEventArgs e)
        {
            OnException.RaiseEvent(sender, new NotifyExceptionEventArgs(e.Subject,
                                                                        new Exception("Logs from Motor Controller: " +
                                                                                      (Device as ILogsRetrievable)
                                                                                          ?.GetLogs(), e.Exception)));
        }

        /// <summary>
        /// Forwards property names unchanged, so a MainStatus or SubStatus change inside the state
        /// refreshes the machine's own properties of the same name.
        /// </summary>
        private void CurrentStateOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            NotifyPropertyChanged(args.PropertyName);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<NotifyExceptionEventArgs> OnException;
        public string MainStatus => CurrentState.MainStatus;
        public string SubStatus => CurrentState.SubStatus;

        /// <summary>
        /// Returns a faulted task instead of throwing, so callers see the NotSupportedException
        /// only when they await it.
        /// </summary>
        public Task ApplyState()
        {
            return Task.FromException(
                new NotSupportedException("Don't call ApplyState() on MotorControllerStateMachine directly!"));
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<ButtonDescription> Buttons
        {
            get { return _buttons; }
            private set
            {
                _buttons = value;
                NotifyPropertyChanged();
            }
        }

        public string RememberedSource { get; private set; }

        /// <summary>
        /// The pair is stored before the ConnectingToDeviceState is created so that state can read
        /// it from this machine; storing it may close the previous read sources.
        /// </summary>
        public Task ConnectToDevice(HardwareConnectorSourcePair pair)
        {
            ConnectorSourcePair = pair;
            CurrentState = new ConnectingToDeviceState(this);
            return CurrentState.ApplyState();
        }

        public HardwareConnectorSourcePair ConnectorSourcePair
        {
            get { return _connectorSourcePair; }
            // Read sources close only when an existing identifier is replaced by null or a
            // different identifier; for example COM3 to COM3 keeps them open, while COM3 to COM4
            // closes them first.
            private set
            {
                if (_connectorSourcePair?.DataSourceIdentifier != null)
                {
                    if (value == null || value.DataSourceIdentifier != _connectorSourcePair.DataSourceIdentifier)
                    {
                        Logger.AddLog("CLOSING OLD READ SOURCE PAIR AND SETTING THE NEW VALUE");
                        CloseReadSources();
                    }
                }

                _connectorSourcePair = value;
            }
        }

        public Task DiscoverDevices()
        {
            // Discovery runs inside the state, which reports candidates back through
            // DiscoveredDevices.
            CurrentState = new DiscoverDevicesState(this, SourceState);
            return CurrentState.ApplyState();
        }

        public Func<string, (HardwarePiece, HardwareFormat)> ConnectorBuilderFunc { get; }

        /// <summary>
        /// Replaces any earlier enumerator; an empty collection falls straight through to the mock
        /// fallback or to intervention.
        /// </summary>
        public Task DiscoveredDevices(IReadOnlyCollection<string> dataReadSources)
        {
            _discoveredDevicesEnumerator = dataReadSources.GetEnumerator();
            return TryNextDevice();
        }

        /// <summary>
        /// Records the previous failure, then tries the next candidate with an unspecified format;
        /// once the list runs out, a mock controller is used if allowed, otherwise first-time
        /// intervention runs with the remembered source.
        /// </summary>
        private Task TryNextDevice(HardwareFindResult<IMotorController> previousResult = null)
        {
            if (previousResult != null)
                _connectionFailures.Add(previousResult);

            if (_discoveredDevicesEnumerator.MoveNext())
            {
                return ConnectToDevice(new HardwareConnectorSourcePair(_discoveredDevicesEnumerator.Current,
                                                                       HardwarePiece.MotorController,
                                                                       HardwareFormat.NotSpecified));
            }

            if (AllowsMockFallback)
            {
                // Task.Run unwraps the returned task, so the caller awaits HardwareIsReady running
                // on a pool thread with the mock result.
                return Task.Run(() => { return HardwareIsReady(HardwareFindResultFactory.CreateMockMotorController(RetractedPosition)); });
            }

            return _interventionHandler.HandleIntervention(ConnectivityType.FirstTime, RememberedSource);
        }

        /// <summary>
        /// Marks the machine not ready and closes read sources before raising the exception with
        /// controller logs, then shows a NeedsInterventionState holding the given buttons.
        /// </summary>
        public Task NeedsUserIntervention(NeedsInterventionException nie,
                                          ObservableCollection<ButtonDescription> buttons = null)
        {
            MarkNotReady();
            CloseReadSources();

            OpsLogger.RequiresUserIntervention(nie);

            OnException.RaiseEvent(this, new NotifyExceptionEventArgs("Got to a point where User Intervention was needed to connect the GALROZA Hardware",
                                                                      new Exception("Logs from the motor controller:\n\n" + (Device as ILogsRetrievable)?.GetLogs(), nie)));

            CurrentState = new NeedsInterventionState(this, nie, buttons);

            return CurrentState.ApplyState();
        }

        /// <summary>
        /// Resets automatic reconnect, marks not ready, closes read sources and applies a new
        /// StartingState.
        /// </summary>
        public Task BeginConnecting(bool waitForCloseToComplete = false)
        {
            AttemptToReconnectAutomatically = true;
            MarkNotReady();

            CloseReadSources();

            CurrentState = new StartingState(this);

            if (waitForCloseToComplete)
            {
                // Waits one second, then forces a full collection and waits for pending finalizers
                // so objects released by CloseReadSources are finalized before connecting again;
                // Unwrap turns the nested task into one the caller can await.
                return Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(t =>
                                                                        {
                                                                            GC.Collect(GC.MaxGeneration,
                                                                                       GCCollectionMode.Forced);
                                                                            GC.WaitForPendingFinalizers();
                                                                            return CurrentState.ApplyState();
                                                                        }).Unwrap();
            }
            else
            {
                return CurrentState.ApplyState();
            }
        }

        /// <summary>
        /// A timeout is retried on the same identifier with the Scx11 format up to 3 times: with
        /// the counter at 0, 1 and 2 it retries, and the fourth timeout falls through; failures of
        /// any other kind skip the retry.
        /// </summary>
        public Task ConnectFailed(HardwareFindResult<IMotorController> result)
        {
            if (result.FailureReason is TimeoutException && _timeoutsWhileInitializing < 3)
            {
                _timeoutsWhileInitializing++;

                return ConnectToDevice(new HardwareConnectorSourcePair(result.HardwareConnectorSourcePair.DataSourceIdentifier,
                                                                       HardwarePiece.MotorController,
                                                                       HardwareFormat.Scx11));
            }

            // During discovery the counter resets and TryNextDevice records this result before
            // trying the next candidate.
            if (_discoveredDevicesEnumerator != null)
            {
                _timeoutsWhileInitializing = 0;
                return TryNextDevice(result);
            }

            if (AllowsMockFallback)
            {
                return Task.Run(() => { return HardwareIsReady(HardwareFindResultFactory.CreateMockMotorController(RetractedPosition)); });
            }

            // Outside discovery and without a mock fallback, the failure is recorded here and
            // intervention runs for a known device.
            _connectionFailures.Add(result);
            return _interventionHandler.HandleIntervention(ConnectivityType.KnownDevice, RememberedSource);
        }

        private void MarkNotReady()
        {
            IsReady = false;
        }

        /// <summary>
        /// A null result skips the Connected event and reader registration and only rechecks the
        /// device already held.
        /// </summary>
        public async Task HardwareIsReady(HardwareFindResult<IMotorController> result = null)
        {
            if (result != null)
            {
                Connected?.Invoke(this, result);
                await RegisterReader(result);
            }

            lock (_lockObject)
            {
                ListenForPowerEvents();
                CheckForIssues();
            }
        }

        /// <summary>
        /// Checks in priority order: alarm, then initialization, then E-stop, then home, and only
        /// with none of these does it reach ReadyState.
        /// </summary>
        private void CheckForIssues(bool checkAgain = true)
        {
            lock (_lockObject)
            {
                if (IsAlarmRaised)
                {
                    CurrentProblem = MotorProblem.AlarmRaised;
                    CurrentState = new AlarmRaisedState(this);
                    MarkNotReady();
                    return;
                }

                if (!Device.IsInitialized)
                {
                    // A successful initialization rechecks once with checkAgain false so the
                    // recursion cannot repeat; a failed one records NotInitialized without
                    // changing the state.
                    if (Device.Initialize(RetractedPosition, false, new Progress<(int, int)>()).WasSuccess)
                    {
                        if (checkAgain)
                            CheckForIssues(false);
                    }
                    else
                    {
                        CurrentProblem = MotorProblem.NotInitialized;
                    }

                    return;
                }

                if (Device.EstopStatus != Model.EstopStatus.Released)
                {
                    CurrentProblem = MotorProblem.EstopTriggered;
                    CurrentState = new EstopTriggeredState(this);

                    MarkNotReady();

                    return;
                }

                if (!Device.IsHomeFound)
                {
                    MarkNotReady();

                    NotifyPropertyChanged(nameof(IsHomeFound));

                    CurrentProblem = MotorProblem.NeedsHomeFinding;
                    CurrentState = new HomeFindingState(this);
                    OpsLogger.DeviceMarkedNeedsHomeFinding(ConnectorSourcePair?.DataSourceIdentifier);
                    return;
                }

                CurrentProblem = MotorProblem.None;

                // Failures are cleared and ReadyState is built from the stats RegisterReader
                // stored in the accumulator; IsReady is set last, so listeners see the new state
                // before readiness changes.
                ConnectedBefore = true;
                ((IStartingStateCompatible) this).ClearFailures();
                
                CurrentState = new ReadyState(_accumulator.MocoStats);
                OpsLogger.DeviceMarkedReady(ConnectorSourcePair?.DataSourceIdentifier);

                IsReady = true;
            }
        }

        public MotorProblem CurrentProblem { get; private set; }

        /// <summary>
        /// Runs on the UI thread under the lock: swaps the device, which moves its event handlers,
        /// stores the pair and data source, replaces the reading orchestrator, and rebuilds the
        /// event-stream orchestrator.
        /// </summary>
        private Task RegisterReader(HardwareFindResult<IMotorController> findResult)
        {
            return _uiInvoker.InvokeOnUiThreadAsync(() =>
            {
                lock (_lockObject)
                {
                    Device = findResult.Hardware;

                    ConnectorSourcePair = findResult.HardwareConnectorSourcePair;
                    ConnectedSource = findResult.DataSource;

                    IReadingOrchestrator NewReadingOrchestratorHelper()
                    {
                        // Stats built from the device feed both the new reading orchestrator and
                        // the accumulator, which ReadyState later reads.
                        var hwStats = new MotorControllerHardwareStats(Device);

                        var newReadingOrchestrator = _readingOrchestratorBuilder.Invoke(hwStats, true, Logger);

                        _accumulator.MocoStats = hwStats;

                        return newReadingOrchestrator;
                    }

                    // Listeners on the old orchestrator are removed before it is stopped, so it
                    // raises no more exceptions or timeouts into this machine.
                    RemoveOrchestratorListener();
                    ReadingOrchestrator?.Stop();

                    ReadingOrchestrator = NewReadingOrchestratorHelper();
                    // The cast throws InvalidCastException if the builder returns an orchestrator
                    // that does not implement ITimeoutAware.
                    TimeoutOrchestrator = (ITimeoutAware) ReadingOrchestrator;

                    AddOrchestratorListener();
                    ReadingOrchestrator.Start();

                    // Assigning through EventOrchestrator disposes the previous event-stream
                    // orchestrator.
                    EventOrchestrator = _eventStreamOrchestratorBuilder.Invoke(Device, EventAccumulator, EventAccumulator);
                }
            });

        }

        /// <summary>
        /// Moves the exception, warning, alarm and E-stop handlers from the old device to the new
        /// one; assigning the same device does nothing.
        /// </summary>
        public IMotorController Device
        {
            get { return _device; }
            private set
            {
                if (_device == value)
                    return;

                if (_device != null)
                {
                    _device.OnException -= DeviceOnException;
                    _device.OnWarning -= DeviceOnWarning;

                    _device.AlarmStatusChanged -= DeviceOnAlarmStatusChanged;
                    _device.EstopStatusChanged -= DeviceOnEstopStatusChanged;
                }

                _device = value;

                NotifyPropertyChanged();

                if (_device != null)
                {
                    _device.OnWarning += DeviceOnWarning;
                    _device.OnException += DeviceOnException;

                    _device.AlarmStatusChanged += DeviceOnAlarmStatusChanged;
                    _device.EstopStatusChanged += DeviceOnEstopStatusChanged;
                }
            }
        }

        /// <summary>
        /// Warnings reach listeners through the same OnException event as errors, with this machine
        /// as sender.
        /// </summary>
        private void DeviceOnWarning(object sender, NotifyExceptionEventArgs args)
        {
            OnException.RaiseEvent(this, args);
        }

        /// <summary>
        /// A non-released status is always reported; a release is reported only after a trigger has
        /// been seen, and the status is then rechecked.
        /// </summary>
        private void DeviceOnEstopStatusChanged(object sender, EstopStatusEventArgs args)
        {
            if (args.Status != Model.EstopStatus.Released || EstopWasTriggered)
            {
                OnException.RaiseEvent(this,
                                       new NotifyExceptionEventArgs("E-STOP STATUS CHANGED",
                                                                    new Exception(
                                                                        $"E-STOP STATUS CHANGED TO: {args.Status}\n\nMotor Controller Logs:\n\n{(Device as ILogsRetrievable)?.GetLogs()}")));
            }

            if (args.Status != Model.EstopStatus.Released)
                EstopWasTriggered = true;

            CheckForIssues();
            NotifyPropertyChanged(nameof(EstopStatus));
            NotifyPropertyChanged(nameof(CanMove));
        }

        /// <summary>
        /// Write-only; each assignment disposes the orchestrator it replaces.
        /// </summary>
        private IEventStreamOrchestrator EventOrchestrator
        {
            set
            {
                _orchestrator?.Dispose();
                _orchestrator = value;
            }
        }

        /// <summary>
        /// A cleared alarm restarts the whole connection cycle; a raised alarm is reported with its
        /// reason and code, and CheckForIssues then moves to AlarmRaisedState.
        /// </summary>
        private void DeviceOnAlarmStatusChanged(object sender, AlarmEventArgs args)
        {
            if (!args.IsRaised)
            {
                BeginConnecting(false);
            }
            else
            {
                OnException.RaiseEvent(this,
                                       new NotifyExceptionEventArgs("Alarm Raised on Motor Controller",
                                                                    new Exception(
                                                                        $"Reason for Alarm: {args.Reason} (Code: {args.Code})\n\nMotor Controller Logs:\n\n{(Device as ILogsRetrievable)?.GetLogs()}")));

                CheckForIssues();
            }

            NotifyPropertyChanged(nameof(IsAlarmRaised));
        }

        /// <summary>
        /// Device timeouts are dropped here; any other exception goes to the throttled reconnect.
        /// </summary>
        private void DeviceOnException(object sender, NotifyExceptionEventArgs args)
        {
            if (args.Exception is TimeoutException) return;

            NotifyAndBeginConnecting(args.Subject, args.Exception);
        }

        private void ListenForPowerEvents()
        {
            if (!_listeningForPowerEvents)
            {
                PowerHandler.ListenForPowerChanges();
                PowerHandler.GoingToSleep += OnGoingToSleep;
                PowerHandler.RecentlyWoke += OnRecentlyWoke;

                _listeningForPowerEvents = true;
            }
        }

        /// <summary>
        /// Closing read sources before sleep means nothing reads from the port while the machine is
        /// suspended.
        /// </summary>
        private void OnGoingToSleep(object sender, EventArgs e)
        {
            Logger.AddLog("MACHINE IS GOING TO SLEEP!");
            MarkNotReady();
            CloseReadSources();
        }

        /// <summary>
        /// Reconnects using the pair already stored; the task from ApplyState is not awaited.
        /// </summary>
        private void OnRecentlyWoke(object sender, EventArgs e)
        {
            Logger.AddLog("MACHINE RECENTLY WOKE...Attempting to re-open communications to hardware...");
            MarkNotReady();
            CurrentState = new ConnectingToDeviceState(this);
            CurrentState.ApplyState();
        }

        /// <summary>
        /// Order matters: listeners are detached and the orchestrator disposed and stopped, then
        /// the source is closed through SourceState, the accumulator stats cleared and both
        /// orchestrator references dropped.
        /// </summary>
        private void CloseReadSources()
        {
            RemoveOrchestratorListener();

            ReadingOrchestrator?.Stop();

            CloseConnectedSource();

            _accumulator.MocoStats = null;

            ReadingOrchestrator = null;
            TimeoutOrchestrator = null;
        }

        /// <summary>
        /// Closing goes through SourceState, which is also handed to discovery, and the reference
        /// is cleared so a second call does nothing.
        /// </summary>
        private void CloseConnectedSource()
        {
            if (ConnectedSource != null)
            {
                SourceState.CloseSource(ConnectedSource, HardwarePiece.MotorController);

                ConnectedSource = null;
            }
        }

        /// <summary>
        /// Returns null when not ready or when the device reports a speed of 0 or less, so a
        /// reported 0 becomes null rather than 0.
        /// </summary>
        public decimal? GetMaxSpeed()
        {
            if (!IsReady)
                return null;

            return Device.MaxInchesPerSecond > 0 ? Device.MaxInchesPerSecond : (decimal?) null;
        }

        /// <summary>
        /// The motor is soft-stopped before home finding starts; HomeFound receives the outcome.
        /// </summary>
        public void FindHome()
        {
            Device.SoftStop();
            Device.FindHome(this, HomeFound);
        }

        /// <summary>
        /// A failure records HomeFindingError and enters intervention without awaiting it; success
        /// refreshes the home and movement properties and rechecks, which can lead to ReadyState.
        /// </summary>
        private void HomeFound(bool succeeded)
        {
            if (!succeeded)
            {
                CurrentProblem = MotorProblem.HomeFindingError;
                NeedsUserIntervention(new NeedsInterventionException(
                                                                     "This machine has been stopped to prevent potential damage.\n\n" +
                                                                     "Please contact GALROZA support at helpdesk@support.example to resolve this issue."
                                                                   , "Status: Home Finding Error", false));
                return;
            }

            NotifyPropertyChanged(nameof(IsHomeFound));
            NotifyPropertyChanged(nameof(CanMove));
            CheckForIssues();
        }

        /// <summary>
        /// Each handler is attached only if its orchestrator exists, matching
        /// RemoveOrchestratorListener.
        /// </summary>
        private void AddOrchestratorListener()
        {
            if(ReadingOrchestrator != null)
                ReadingOrchestrator.OnException += OrchestratorOnNotifyException;

            if(TimeoutOrchestrator != null)
                TimeoutOrchestrator.TimedOut += OnCommunicationsTimeout;
        }

        /// <summary>
        /// Also disposes the reading orchestrator after detaching, so callers that replace or close
        /// it rely on this step.
        /// </summary>
        private void RemoveOrchestratorListener()
        {
            if (ReadingOrchestrator != null)
                ReadingOrchestrator.OnException -= OrchestratorOnNotifyException;

            if (TimeoutOrchestrator != null)
                TimeoutOrchestrator.TimedOut -= OnCommunicationsTimeout;

            ReadingOrchestrator?.Dispose();
        }

        /// <summary>
        /// Missing logs become an empty string, so the message is still built when the device has
        /// no logs.
        /// </summary>
        private void OrchestratorOnNotifyException(object sender, NotifyExceptionEventArgs args)
        {
            var logs = (Device as ILogsRetrievable)?.GetLogs() ?? "";
            var ex = new Exception("Here are the logs from the motor controller:\n\n" + logs, args.Exception);
            NotifyAndBeginConnecting(args.Subject, ex);
        }

        private void OnCommunicationsTimeout(object sender, ReadTimeoutEventArgs e)
        {
            CommunicationsTimedOut(e.LastGoodRead);
        }

        /// <summary>
        /// Elapsed seconds are shown with two decimals; a last good read 12.3456 seconds ago
        /// appears as 12.35.
        /// </summary>
        private void CommunicationsTimedOut(DateTime lastGoodRead)
        {
            NotifyAndBeginConnecting("Communications Timed Out - Attempting to reconnect automatically",
                                     new NeedsInterventionException(
                                         "Communication with the GALROZA hardware has timed out.  The last time we read something " +
                                         $"from the hardware was {(DateTime.Now - lastGoodRead).TotalSeconds:F2} seconds ago.  " +
                                         "If this is the first time this happened, please click on Try Connecting Again.  If this continues to happen, please contact GALROZA support.",
                                         null, true));
        }

        /// <summary>
        /// Time of the last automatic reconnect, used to throttle repeated errors.
        /// </summary>
        private DateTime? _lastAutoReconnectAttempt;

        /// <summary>
        /// Under the lock: with automatic reconnect on, errors at 0 s and 4 s both reconnect, while
        /// errors at 0 s and 2 s send the second to intervention; with it off, every error goes to
        /// intervention.
        /// </summary>
        private void NotifyAndBeginConnecting(string subject, Exception e)
        {
            lock(_lockObject)
                if(AttemptToReconnectAutomatically)
                {
                    // No sense going through this path more than once in 3 seconds
                    var now = DateTime.Now;

                    if (_lastAutoReconnectAttempt != null &&
                        now - _lastAutoReconnectAttempt.Value < TimeSpan.FromSeconds(3))
                    {
                        this.NeedsUserIntervention(new NeedsInterventionException("Multiple errors occurred within 3 seconds of each other.",
                                                                                  e, null, true));
                        return;
                    }

                    // The time is recorded only when a reconnect actually starts, so an error sent
                    // to intervention does not move the 3 second window.
                    _lastAutoReconnectAttempt = now;

                    OnException.RaiseEvent(this, new NotifyExceptionEventArgs(subject, e));

                    ((IStartingStateCompatible) this).ClearFailures();
                    // Waiting for the close lets the one second delay and forced collection run
                    // before the StartingState applies.
                    BeginConnecting(waitForCloseToComplete: true);
                }
                else
                    this.NeedsUserIntervention(new NeedsInterventionException("Automatic reconnect attempts have been turned off", e, null, true));
        }

        /// <summary>
        /// With no device, these report not homed, unable to move, no alarm, released E-stop and no
        /// alarm reason.
        /// </summary>
        public bool IsHomeFound => Device?.IsHomeFound ?? false;
        public bool CanMove => Device?.CanMove ?? false;
        public bool IsAlarmRaised => Device?.AlarmStatus ?? false;
        public Model.EstopStatus EstopStatus => Device?.EstopStatus ?? Model.EstopStatus.Released;
        public AlarmReason AlarmReason => Device?.AlarmReason ?? AlarmReason.None;

        /// <summary>
        /// Clearing the remembered source means the next StartingState has no port to reuse;
        /// passing false skips the reconnect.
        /// </summary>
        public Task ResetRememberedSource(bool reconnect = true)
        {
            RememberedSource = null;

            if (!reconnect) return Task.CompletedTask;


            return BeginConnecting();
        }

        void IStartingStateCompatible.ClearFailures()
        {
            _connectionFailures.Clear();
        }

        /// <summary>
        /// Clearing the home flag makes CheckForIssues choose HomeFindingState when nothing of
        /// higher priority is present.
        /// </summary>
        public void SeekHome()
        {
            Device?.ClearHomeFound();
            NotifyPropertyChanged(nameof(IsHomeFound));
            NotifyPropertyChanged(nameof(CanMove));
            CheckForIssues();
        }

        public void ClearEmergencyStop()
        {
            // Only sends the clear to the device; the new status comes back through
            // DeviceOnEstopStatusChanged.
            Device?.ClearEmergencyStop();
        }

        /// <summary>
        /// Set by the first non-released E-stop status so later releases are also reported.
        /// </summary>
        private bool EstopWasTriggered { get; set; }
        private readonly InterventionHandler<IMotorController> _interventionHandler;

        /// <summary>
        /// Detaches from the current state and closes read sources, which also stops and disposes
        /// the reading orchestrator.
        /// </summary>
        public void Dispose()
        {
            if (CurrentState != null)
                this.CurrentState.PropertyChanged -= CurrentStateOnPropertyChanged;

            this.CloseReadSources();
            this.ReadingOrchestrator?.Dispose();
        }
    }
}
