/*
 * Runs the connection attempt for the motor controller state machine and hands the outcome back to
 * it. ApplyState picks the trier overload by whether the stored pair names a format, and shows the
 * trier's progress as a percentage in SubStatus. It then calls HardwareIsReady, ConnectFailed or
 * NeedsUserIntervention on the context.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.Extensions;
using ExceptionDispatchInfo = System.Runtime.ExceptionServices.ExceptionDispatchInfo;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class ConnectingToDeviceState : BaseState
    {
        private readonly MotorControllerStateMachine _context;
        /// <summary>
        /// There is one options object per state instance, shared by every notice this state
        /// raises.
        /// </summary>
        private readonly ConditionallyNotifyOptions _interestingDetectionOptions = new ConditionallyNotifyOptions(5);

        public ConnectingToDeviceState(MotorControllerStateMachine context)
        {
            _context = context;
            MainStatus = "Connecting to Motor";
        }

        /// <summary>
        /// Never assigned, so it returns the default ConnectivityStatus value.
        /// </summary>
        public override ConnectivityStatus Status { get; }

        public override async Task ApplyState()
        {
            try
            {
                try
                {
                    // Each report becomes a whole percentage: (2, 5) gives 2 / 5 * 100 = 40, shown
                    // as "40% Complete", and (1, 10) shows "10% Complete".
                    IProgress<(int current, int outOf)> progress =
                        new Progress<(int current, int outOf)>(t => SubStatus = $"{((double) t.current / t.outOf) * 100:F0}% Complete");

                    // The retracted position serves as the open position, and ConnectedBefore
                    // selects fast connect.
                    var trier = new MotorControllerTrier(_context.SourceState, _context.Logger, _context.RetractedPosition,
                        _context.ConnectedBefore, _context.OpsLogger);

                    HardwareFindResult<ForceCell.Scx11.IMotorController> initializeResult;
                    if(_context.ConnectorSourcePair.Format == HardwareFormat.NotSpecified)
                        initializeResult = await trier.TryMotorController(
                            _context.ConnectorSourcePair.DataSourceIdentifier, progress).ConfigureAwait(true);
                    else
                        initializeResult = await trier.TryMotorController(_context.ConnectorSourcePair, progress).ConfigureAwait(true);

                    if(initializeResult.Found)
                    {
                        // When the logger marks its log as interesting, the log text is sent as a
                        // notification and then cleared before the hardware is handed over.
                        if(_context.Logger.IsInteresting)
                        {
                            NotifyExceptionConditionally(
                                () => new Galroza.Util.NotifyException.NotifyExceptionEventArgs("Interesting Communications Board Detection",
                                    new Exception(_context.Logger.Log)), _interestingDetectionOptions);
                            _context.Logger.ResetLog();
                        }

                        await _context.HardwareIsReady(initializeResult);
                    }
                    else
                        await _context.ConnectFailed(initializeResult);
                }
                catch(AggregateException aggEx)
                {
                    // Throw on the first inner exception leaves the loop, so only that exception
                    // is rethrown, with its original stack trace. If it is a
                    // NeedsInterventionException, the outer catch passes it to the context.
                    foreach(Exception innerException in aggEx.InnerExceptions)
                        ExceptionDispatchInfo.Capture(innerException).Throw();
                }
            }
            catch(NeedsInterventionException ex)
            {
                await _context.NeedsUserIntervention(ex);
            }
        }
    }
}
