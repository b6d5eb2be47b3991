/*
 * Drives a load-cell connection through a series of state objects (starting, discovering,
 * connecting, pairing, unpairing, needs-intervention, ready). Most of these states are built with
 * this machine or a callback into it. The CurrentState setter moves the property-change and
 * exception subscriptions to the new state and re-raises every status property that reads through
 * it. Once a find result arrives, the reader is registered on the UI thread, and a reading
 * orchestrator is built, subscribed to and started. Orchestrator errors and timeouts close the
 * read sources and restart connecting. Failed connects walk the discovered devices, then fall back
 * to an RNG reader if allowed, or otherwise go to the intervention handler with the collected
 * failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.ForceCell.Calibration;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell.States;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Workaround;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.ForceCell.LoadCell
{
  public class LoadCellStateMachine : IHardwareStatus, INotifyPropertyChanged, IExceptionHappened, IBeginConnecting, IStartingStateCompatible, IUnpairStateCompatible, IPairingStateCompatible, IDisposable, IIntervenable<IForceCellReader>, ILoadCellState, IHasCalibrationDetector
  {
    private readonly IUiThreadInvoker _uiInvoker;
    private readonly ReadingOrchestratorBuilder<ForceCellReadResult> _readingOrchestratorBuilder;
    private readonly MachineOptions _options;
    private readonly ILoadCellAccumulator _accumulator;
    private IHardwareStatus _currentState;
    /// <summary>
    /// Non-null once discovery returned at least one source. ConnectFailed uses its presence to
    /// advance to the next device instead of falling back or asking for intervention.
    /// </summary>
    private IEnumerator<string> _discoveredDevicesEnumerator;
    private bool _isReady;
    /// <summary>
    /// Guards ListenForPowerEvents so the power handler is started and subscribed only once per
    /// machine.
    /// </summary>
    private bool _listeningForPowerEvents;
    private HardwareConnectorSourcePair _connectorSourcePair;
    private readonly InterventionHandler<IForceCellReader> _interventionHandler;
    /// <summary>
    /// Time of the last automatic reconnect, compared in NotifyAndBeginConnecting to detect two
    /// reconnects within 5 seconds.
    /// </summary>
    private DateTime? _lastAutoReconnectAttempt;

    public HardwareLogger OpsLogger => HardwareLogger.LoadCell;

    internal bool SearchForBluetooth { get; }

    public HardwarePiece HardwarePiece { get; }

    internal DataSourceState SourceState { get; }
    DataSourceState IPairingStateCompatible.SourceState => this.SourceState;
    DataSourceState IUnpairStateCompatible.SourceState => this.SourceState;
    DataSourceState IStartingStateCompatible.SourceState => this.SourceState;

    /// <summary>
    /// Before any state is set, or if it is ever null, the machine reports Connecting.
    /// </summary>
    public ConnectivityStatus Status => this._currentState?.Status ?? ConnectivityStatus.Connecting;

    private readonly ConditionallyNotifyOptions _multiReconnectOptions = new ConditionallyNotifyOptions(5);

    /// <summary>
    /// Accumulates failed find results across devices for the intervention handler. It is cleared
    /// when hardware becomes ready and before each automatic reconnect.
    /// </summary>
    private readonly List<HardwareFindResult<IForceCellReader>> _connectionFailures = new List<HardwareFindResult<IForceCellReader>>();

    IEnumerable<HardwareFindResult<IForceCellReader>> IIntervenable<IForceCellReader>.ConnectionFailures => this._connectionFailures;

    public LoadCellStateMachine(
      IUiThreadInvoker uiInvoker,
      ReadingOrchestratorBuilder<ForceCellReadResult> readingOrchestratorBuilder,
      IJankLogger logger,
      MachineOptions options,
      ICalibrationDetector calibrationDetector,
      ILoadCellAccumulator accumulator,
      bool searchForBluetooth,
      DataSourceState sourceState,
      IPowerManagementHandler powerManagementHandler)
    {
      this._uiInvoker = uiInvoker;
      this._readingOrchestratorBuilder = readingOrchestratorBuilder;
      this._options = options;
      this._accumulator = accumulator;
      this.SearchForBluetooth = searchForBluetooth;
      this.SourceState = sourceState;
      this.Logger = logger;
      this.CalibrationDetector = calibrationDetector;
      this.CalibrationDetector.PropertyChanged += this.CalibrationDetectorOnPropertyChanged;
      // Starts with an EmptyState so MainStatus, SubStatus and Buttons have a state to read
      // through from construction on.
      this.CurrentState = new EmptyState();
      this.PowerHandler = powerManagementHandler;
      this._interventionHandler = new InterventionHandler<IForceCellReader>(this);
    }

    private void CalibrationDetectorOnPropertyChanged(
      object sender,
      PropertyChangedEventArgs args)
    {
      // Only the detector's IsCalibrated change is relayed, under the same name, because this
      // class exposes IsCalibrated by reading the detector.
      if (!(args.PropertyName == nameof (IsCalibrated)))
        return;
      this.NotifyPropertyChanged(nameof (IsCalibrated));
    }

    /// <summary>
    /// Null when no pair/unpair workaround is running. It is created on the first workaround
    /// attempt, keeps counting across attempts, and is cleared once hardware is ready.
    /// </summary>
    private WorkaroundStatus WorkaroundStatus { get; set; }

    /// <summary>
    /// Holds the same object as Orchestrator, viewed as ITimeoutAware so its TimedOut event can be
    /// hooked.
    /// </summary>
    private ITimeoutAware TimeoutOrchestrator { get; set; }

    private IForceCellReader Reader { get; set; }

    private IPowerManagementHandler PowerHandler { get; }

    private IHardwareStatus CurrentState
    {
      get => this._currentState;
      set
      {
        // Reassigning the same instance is a no-op, so handlers are not subscribed twice and a
        // state still in use is not disposed.
        if (this._currentState == value)
          return;
        if (this._currentState != null)
        {
          // The old state is detached before disposal so it cannot push property or exception
          // events into the machine while shutting down.
          this._currentState.PropertyChanged -= this.CurrentStateOnPropertyChanged;
          this._currentState.OnException -= this.NotifyExceptionFromState;
          if (this._currentState is IDisposable currentState)
            currentState.Dispose();
        }
        this._currentState = value;
        if (value == null)
          return;
        this.Logger.AddLog(string.Format("{0} {1}", "CURRENT STATE OF LOAD CELL STATE MACHINE CHANGED TO AN INSTANCE OF:", value.GetType().Name));
        value.PropertyChanged += this.CurrentStateOnPropertyChanged;
        value.OnException += this.NotifyExceptionFromState;
        // Every property that reads through CurrentState is re-raised because all of them now come
        // from the new state.
        this.NotifyPropertyChanged("MainStatus");
        this.NotifyPropertyChanged("SubStatus");
        this.NotifyPropertyChanged("CurrentState");
        this.NotifyPropertyChanged("Buttons");
        this.NotifyPropertyChanged("Status");
      }
    }

    private IReadingOrchestrator Orchestrator { get; set; }

    public string RememberedSource { get; private set; }

    internal HardwareConnectorSourcePair ConnectorSourcePair
    {
      get => this._connectorSourcePair;
      private set
      {
        // Sources are closed only when an old pair with a non-empty identifier is replaced by null
        // or by a different identifier. Going from "A" to "A" keeps open sources, while "A" to "B"
        // closes them first.
        if (this._connectorSourcePair?.DataSourceIdentifier != null && this._connectorSourcePair.DataSourceIdentifier != string.Empty)
        {
          if (value == null || value.DataSourceIdentifier != this._connectorSourcePair.DataSourceIdentifier)
          {
            this.Logger.AddLog("CLOSING OLD READ SOURCE PAIR AND SETTING THE NEW VALUE");
            // CloseReadSources leaves _connectorSourcePair untouched, so the assignment below
            // still stores the new pair.
            this.CloseReadSources();
          }
        }
        this._connectorSourcePair = value;
      }
    }

    HardwareConnectorSourcePair IUnpairStateCompatible.ConnectorSourcePair => this.ConnectorSourcePair;

    HardwareConnectorSourcePair IPairingStateCompatible.ConnectorSourcePair => this.ConnectorSourcePair;

    private IDataReadWriteSource ConnectedSource { get; set; }

    public bool IsReady
    {
      get => this._isReady;
      private set
      {
        // Raises IsReady on every assignment, even when the value is unchanged.
        this._isReady = value;
        this.NotifyPropertyChanged(nameof (IsReady));
      }
    }

    public event EventHandler<HardwareFindResult<IForceCellReader>> Connected;

    public string MainStatus => this.CurrentState.MainStatus;

    public string SubStatus => this.CurrentState.SubStatus;

    public bool IsCalibrated => this.CalibrationDetector.IsCalibrated;

    ICalibrationDetector IHasCalibrationDetector.CalibrationDetector => this.CalibrationDetector;

    private ICalibrationDetector CalibrationDetector { get; }

    /// <summary>
    /// States apply themselves through CurrentState.ApplyState; the machine itself cannot be
    /// applied.
    /// </summary>
    public Task ApplyState() => throw new NotSupportedException("Don't call ApplyState() on LoadCellStateMachine directly!");

    public ObservableCollection<ButtonDescription> Buttons => this.CurrentState.Buttons;

    public IJankLogger Logger { get; }

    private bool AllowsRngFallback { get; set; }

    public void Initialize(string rememberedPortName, bool canFallBackToRng = false)
    {
      this.RememberedSource = rememberedPortName;
      this.AllowsRngFallback = canFallBackToRng;
      // Starts the connect sequence without awaiting the returned task.
      this.BeginConnecting();
    }

    /// <summary>
    /// Marks not ready and installs a fresh StartingState. With waitForCloseToComplete, the state
    /// is applied after a 1-second delay, a forced full garbage collection and
    /// WaitForPendingFinalizers. Unwrap turns the resulting Task&lt;Task&gt; into a task for
    /// ApplyState itself.
    /// </summary>
    public Task BeginConnecting(bool waitForCloseToComplete = false)
    {
      this.MarkNotReady();
      this.CurrentState = new StartingState(this);
      if (!waitForCloseToComplete)
        return this.CurrentState.ApplyState();
      return Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(t =>
      {
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        GC.WaitForPendingFinalizers();
        return this.CurrentState.ApplyState();
      }).Unwrap();
    }

    public void CloseReadSources()
    {
      // Listeners are removed before Stop, so timeout or exception events raised while stopping do
      // not start another reconnect.
      this.RemoveOrchestratorListener();
      this.Orchestrator?.Stop();
      this.CloseConnectedSource();
      this.Reader = null;
      // Clears the accumulator's stats so it no longer refers to the reader being dropped.
      this._accumulator.LoadCellStats = null;
      this.Orchestrator = null;
      this.TimeoutOrchestrator = null;
    }

    /// <summary>
    /// With a result, Connected is raised and the reader registered before any state change.
    /// Without one, only the transition to ready happens.
    /// </summary>
    public async Task HardwareIsReady(HardwareFindResult<IForceCellReader> result = null)
    {
      if (result != null)
      {
        this.Connected?.Invoke(this, result);
        await this.RegisterReader(result);
      }
      this.ListenForPowerEvents();
      this.CleanUpWorkaroundStatus();
      ((IStartingStateCompatible) this).ClearFailures();
      // IsReady is set after ReadyState is installed, so listeners to IsReady already see the
      // ready state.
      this.CurrentState = new ReadyState();
      this.OpsLogger.DeviceMarkedReady(this.ConnectorSourcePair?.DataSourceIdentifier);
      this.IsReady = true;
    }

    private void CleanUpWorkaroundStatus()
    {
      if (this.WorkaroundStatus == null)
        return;
      this.OpsLogger.PairUnpairWorkaroundSucceeded(this.ConnectorSourcePair.DataSourceIdentifier, this.WorkaroundStatus);
      // Success is reported through the exception channel with the attempt count and elapsed
      // seconds. A StartTime 12.5 seconds ago prints "12.50".
      this.OnException.RaiseEvent(this, new NotifyExceptionEventArgs("AUTOMATED WORKAROUND WORKED", new Exception(string.Format((IFormatProvider) null, "The automated workaround for Bluetooth worked.  It took {0} attempts and {1} seconds before the hardware became 'Ready'", this.WorkaroundStatus.UnpairAttempts, (DateTime.Now - this.WorkaroundStatus.StartTime).TotalSeconds.ToString("F2")))));
      this.WorkaroundStatus = null;
    }

    public Task ConnectFailed(HardwareFindResult<IForceCellReader> result)
    {
      IJankLogger logger = this.Logger;
      string dataSourceIdentifier = result.HardwareConnectorSourcePair.DataSourceIdentifier;
      // Prefers the failure exception's message, otherwise the result status name.
      string reason = result.FailureReason?.Message ?? result.Status.ToString();
      logger.AddLog("Connect to source: " + dataSourceIdentifier + " FAILED because: " + reason);
      // Order of fallbacks: try the next discovered device, which records this failure; otherwise
      // the RNG reader if allowed; otherwise record the failure and request intervention for the
      // remembered device.
      if (this._discoveredDevicesEnumerator != null)
        return this.TryNextDevice(result);
      if (this.AllowsRngFallback)
        return this.HardwareIsReady(HardwareFindResultFactory.CreateRngForceCellReader());
      this._connectionFailures.Add(result);
      return this._interventionHandler.HandleIntervention(ConnectivityType.KnownDevice, this.RememberedSource);
    }

    public Task ConnectToDevice(HardwareConnectorSourcePair pair)
    {
      this.ConnectorSourcePair = pair;
      this.CurrentState = new ConnectingToDeviceState(this);
      return this.CurrentState.ApplyState();
    }

    public Task DiscoverDevices()
    {
      // The state receives a callback rather than this machine; its results arrive in
      // DiscoveredDevices.
      this.CurrentState = new DiscoverDevicesState(discovered => this.DiscoveredDevices(discovered), this.SourceState);
      return this.CurrentState.ApplyState();
    }

    public Func<string, (HardwarePiece, HardwareFormat)> ConnectorBuilderFunc => HardwareFindResultFactory.ParseReaderBuilder;

    private Task DiscoveredDevices(IReadOnlyCollection<string> dataReadSources)
    {
      // An empty list goes straight to no-device handling. Otherwise the first source is tried,
      // and later ConnectFailed calls advance the same enumerator.
      if (dataReadSources.Count == 0)
        return this.HandleNoDevicesFound();
      this._discoveredDevicesEnumerator = dataReadSources.GetEnumerator();
      return this.TryNextDevice();
    }

    private Task HandleNoDevicesFound()
    {
      if (this.AllowsRngFallback)
        return this.HardwareIsReady(HardwareFindResultFactory.CreateRngForceCellReader());
      // Adds a Bluetooth hint when Bluetooth search is on and no supported radio is reported.
      string pleasePrefix = this.SearchForBluetooth && !InTheHand.Net.Bluetooth.BluetoothRadio.IsSupported ? "Bluetooth is turned off on this computer.  Please turn on Bluetooth.  Also please" : "Please";
      return this.NeedsUserIntervention(new NeedsInterventionException("Could not find the GALROZA Hardware.  " + pleasePrefix + " make sure the GALROZA hardware is plugged in.", null, true));
    }

    public Task NeedsUserIntervention(
      NeedsInterventionException nie,
      ObservableCollection<ButtonDescription> replacementButtons = null)
    {
      // Readiness and read sources are torn down before the intervention state is shown, so no
      // orchestrator keeps reading behind it.
      this.MarkNotReady();
      this.CloseReadSources();
      this.OpsLogger.RequiresUserIntervention(nie);
      this.OnException.RaiseEvent(this, new NotifyExceptionEventArgs("Got to a point where User Intervention was needed to connect the GALROZA Hardware", nie));
      this.CurrentState = new NeedsInterventionState(this, nie, replacementButtons);
      return this.CurrentState.ApplyState();
    }

    private void NotifyAndBeginConnecting(string subject, Exception e)
    {
      // A reconnect less than 5 seconds after the previous one is reported through
      // RaiseConditionally with _multiReconnectOptions, otherwise immediately. Reconnects at 0 and
      // 3 seconds report conditionally; 0 and 7 report plainly. The timestamp updates on every
      // call, so a chain every 3 seconds stays conditional.
      if (this._lastAutoReconnectAttempt.HasValue && DateTime.Now - this._lastAutoReconnectAttempt.Value < TimeSpan.FromSeconds(5.0))
        this.OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("Got two reconnects within 5 seconds of each other.  Second reason: " + subject, e), this._multiReconnectOptions);
      else
        this.OnException.RaiseEvent(this, new NotifyExceptionEventArgs(subject, e));
      this._lastAutoReconnectAttempt = DateTime.Now;
      this.CloseReadSources();
      ((IStartingStateCompatible) this).ClearFailures();
      // Restarts with the delayed, finalizer-waiting variant after sources have been closed, and
      // does not await it.
      this.BeginConnecting(true);
    }

    public void PairDevice()
    {
      this.CurrentState = new PairingState(this);
      this.CurrentState.ApplyState();
    }

    /// <summary>
    /// Each call spends one attempt while WorkaroundStatus.CanAttempt allows it. An attempt unpairs
    /// and then pairs again. Once attempts are exhausted, the user is asked to intervene with the
    /// attempt count in the message.
    /// </summary>
    public void PerformPairUnpairWorkaround(NeedsPairUnpairWorkaroundException e)
    {
      if (this.WorkaroundStatus == null)
        this.WorkaroundStatus = new WorkaroundStatus();
      this.MarkNotReady();
      if (this.WorkaroundStatus.CanAttempt)
      {
        this.WorkaroundStatus.AddAttempt();
        this.OpsLogger.PairUnpairWorkaroundStart(this.ConnectorSourcePair.DataSourceIdentifier, this.WorkaroundStatus);
        this.OnException.RaiseEvent(this, new NotifyExceptionEventArgs(string.Format((IFormatProvider) null, "Got to a place where we require the pair / unpair workaround.  This is attempt #{0}", this.WorkaroundStatus.UnpairAttempts), e));
        // PairDevice is handed to the unpairing state as its next step.
        this.CurrentState = new UnpairingState(this, this.PairDevice);
        this.CurrentState.ApplyState();
      }
      else
      {
        this.OpsLogger.PairUnpairWorkaroundFailed(this.ConnectorSourcePair.DataSourceIdentifier, this.WorkaroundStatus);
        this.NeedsUserIntervention(new NeedsInterventionException(string.Format((IFormatProvider) null, "Our automatic fix didn't work to restore hardware connectivity even after {0} attempts.", this.WorkaroundStatus.UnpairAttempts), e, null, true));
      }
    }

    public void Dispose()
    {
      // Only the state's property handler is detached here; the orchestrator, the connected source
      // and the calibration detector are then released.
      if (this.CurrentState != null)
        this.CurrentState.PropertyChanged -= this.CurrentStateOnPropertyChanged;
      this.Orchestrator?.Stop();
      this.Orchestrator?.Dispose();
      this.CloseConnectedSource();
      if (this.CalibrationDetector == null)
        return;
      this.CalibrationDetector.PropertyChanged -= this.CalibrationDetectorOnPropertyChanged;
      this.CalibrationDetector.Dispose();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<NotifyExceptionEventArgs> OnException;

    /// <summary>
    /// Runs on the UI thread. Storing the new pair first may close the old sources if its
    /// identifier differs. The reader, source, stats and orchestrator are then replaced together.
    /// </summary>
    private Task RegisterReader(HardwareFindResult<IForceCellReader> findResult) => this._uiInvoker.InvokeOnUiThreadAsync(() =>
    {
      this.ConnectorSourcePair = findResult.HardwareConnectorSourcePair;
      this.Reader = findResult.Hardware;
      this.ConnectedSource = findResult.DataSource;
      LoadCellHardwareStats loadCellHardwareStats = new LoadCellHardwareStats(this.Reader);
      bool? isLaurelReader = this.Reader?.UnderlyingReader?.Contains("LaurelCommandReader");
      // True when the reader description contains "LaurelCommandReader", and also when Reader or
      // UnderlyingReader is null, because of the ?? true.
      bool isOldProtocol = isLaurelReader ?? true;
      IJankLogger logger = this.Logger;

      IReadingOrchestrator newOrchestrator = this._readingOrchestratorBuilder(loadCellHardwareStats, isOldProtocol, logger);
      this._accumulator.LoadCellStats = loadCellHardwareStats;
      // The old orchestrator is unhooked and stopped before the swap. The new one is subscribed
      // before Start so events raised while starting are handled.
      this.RemoveOrchestratorListener();
      this.Orchestrator?.Stop();
      this.Orchestrator = newOrchestrator;
      // A hard cast: a built orchestrator that is not ITimeoutAware throws InvalidCastException
      // here.
      this.TimeoutOrchestrator = (ITimeoutAware) newOrchestrator;
      this.AddOrchestratorListener();
      this.Orchestrator.Start();
    });

    private void AddOrchestratorListener()
    {
      if (this.Orchestrator != null)
        this.Orchestrator.OnException += this.OrchestratorOnNotifyException;
      if (this.TimeoutOrchestrator == null)
        return;
      this.TimeoutOrchestrator.TimedOut += this.OnCommunicationsTimeout;
    }

    private void RemoveOrchestratorListener()
    {
      if (this.Orchestrator != null)
        this.Orchestrator.OnException -= this.OrchestratorOnNotifyException;
      if (this.TimeoutOrchestrator != null)
        this.TimeoutOrchestrator.TimedOut -= this.OnCommunicationsTimeout;
      this.Orchestrator?.Dispose();
    }

    private void OrchestratorOnNotifyException(
      object sender,
      NotifyExceptionEventArgs args)
    {
      // With CrashOnOperationalErrors set, the error is rethrown instead of triggering a
      // reconnect.
      if (this._options.CrashOnOperationalErrors)
        throw new ShouldNeverHappenException(args.Subject, args.Exception);
      Exception exception = args.Exception;
      // The meter log is only available when the connected source is a LoggingDataReadWriteSource;
      // otherwise an empty log is used.
      List<string> log = (this.ConnectedSource as LoggingDataReadWriteSource)?.Log;
      string meterLog = string.Join("\n", log ?? new List<string>());
      this.Logger.AddLog("CAUGHT EXCEPTION FROM ORCHESTRATOR: " + args.Subject + " / " + args.Exception.Message);
      this.Logger.AddLog("Here are the logs from the Load Cell meter: " + meterLog);
      // Wraps the orchestrator's exception so the reconnect report carries both the meter log and
      // the original cause.
      Exception e = new Exception("Here are the logs from the Load Cell meter:\n\n" + meterLog, exception);
      this.NotifyAndBeginConnecting(args.Subject, e);
    }

    private void OnCommunicationsTimeout(object sender, ReadTimeoutEventArgs e) => this.CommunicationsTimedOut(e.LastGoodRead);

    private void ListenForPowerEvents()
    {
      if (this._listeningForPowerEvents)
        return;
      this.PowerHandler.ListenForPowerChanges();
      this.PowerHandler.GoingToSleep += this.OnGoingToSleep;
      this.PowerHandler.RecentlyWoke += this.OnRecentlyWoke;
      this._listeningForPowerEvents = true;
    }

    /// <summary>
    /// Sleep stops reading and closes the source but keeps the pair, reader and state. Waking
    /// reconnects to that same pair.
    /// </summary>
    private void OnGoingToSleep(object sender, EventArgs e)
    {
      this.Logger.AddLog("MACHINE IS GOING TO SLEEP!");
      this.MarkNotReady();
      this.Orchestrator?.Stop();
      this.CloseConnectedSource();
    }

    private void CloseConnectedSource()
    {
      if (this.ConnectedSource == null)
        return;
      this.SourceState.CloseSource(this.ConnectedSource, this.HardwarePiece);
      this.ConnectedSource = null;
    }

    /// <summary>
    /// Waking skips discovery and reconnects directly to the ConnectorSourcePair kept from before
    /// sleep.
    /// </summary>
    private void OnRecentlyWoke(object sender, EventArgs e)
    {
      this.Logger.AddLog("MACHINE RECENTLY WOKE...Attempting to re-open communications to hardware...");
      this.MarkNotReady();
      this.Orchestrator?.Stop();
      this.CurrentState = new ConnectingToDeviceState(this);
      this.CurrentState.ApplyState();
    }

    private void NotifyExceptionFromState(object sender, NotifyExceptionEventArgs e) => this.OnException.RaiseEvent(sender, e);

    private void CurrentStateOnPropertyChanged(
      object sender,
      PropertyChangedEventArgs args)
    {
      // State changes are forwarded under the same name, so a state's MainStatus change appears as
      // the machine's MainStatus.
      this.NotifyPropertyChanged(args.PropertyName);
    }

    /// <summary>
    /// Elapsed time is formatted to two decimals: a last good read 8.237 seconds ago prints "8.24".
    /// </summary>
    private void CommunicationsTimedOut(DateTime lastGoodRead) => this.NotifyAndBeginConnecting("Communications Timed Out - Attempting to reconnect automatically", new NeedsInterventionException("Communication with the GALROZA hardware has timed out.  The last time we read something " + string.Format((IFormatProvider) null, "from the hardware was {0:F2} seconds ago.  ", (DateTime.Now - lastGoodRead).TotalSeconds) + "If this is the first time this happened, please click on Try Connecting Again.  If this continues to happen, please contact GALROZA support.", null, true));

    private Task TryNextDevice(HardwareFindResult<IForceCellReader> previousResult = null)
    {
      // The previous device's failure is recorded before advancing, so all tried devices end up in
      // ConnectionFailures.
      if (previousResult != null)
        this._connectionFailures.Add(previousResult);
      // Each discovered identifier is tried as a LoadCell pair with an unspecified format. When
      // the list is exhausted, the RNG reader is used if allowed, otherwise first-time
      // intervention is requested.
      return this._discoveredDevicesEnumerator.MoveNext() ? this.ConnectToDevice(new HardwareConnectorSourcePair(this._discoveredDevicesEnumerator.Current, HardwarePiece.LoadCell, HardwareFormat.NotSpecified)) : (!this.AllowsRngFallback ? this._interventionHandler.HandleIntervention(ConnectivityType.FirstTime, this.RememberedSource) : this.HardwareIsReady(HardwareFindResultFactory.CreateRngForceCellReader()));
    }

    private void NotifyPropertyChanged(string propertyName)
    {
      // Copies the handler before the null check so an unsubscribe in between cannot cause a null
      // invocation.
      PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
      if (propertyChanged == null)
        return;

      propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    private void MarkNotReady() => this.IsReady = false;

    /// <summary>
    /// Forgets the remembered source, runs UnpairAllState, and then either starts connecting again
    /// or does nothing, depending on reconnect.
    /// </summary>
    public Task ResetRememberedSource(bool reconnect = true)
    {
      this.RememberedSource = null;
      Func<Task> funcDoNext = reconnect ? () => this.BeginConnecting() : () => this.NullDoNext();
      this.CurrentState = new UnpairAllState(this, funcDoNext);
      return this.CurrentState.ApplyState();
    }

    /// <summary>
    /// An already-completed task gives UnpairAllState a next step to await when no reconnect is
    /// wanted.
    /// </summary>
    private Task NullDoNext() => Task.FromResult(true);

    void IStartingStateCompatible.ClearFailures() => this._connectionFailures.Clear();
  }
}
