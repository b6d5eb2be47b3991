using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.LoadCell.Connecting;
using Galroza.Util.Extensions;

namespace Galroza.Services.ForceCell.LoadCell.States
{
    /// <summary>
    /// This state takes care of detecting if a load cell (Force Cell Board + Communications board) is connected to
    /// a system.  To do this, it builds a richer set of information about the system using the
    /// parameters if it gets them and also by leveaging the DataSourceBuilder obj.  It goes through a gamut of different stuff to do this and if the
    /// LoadCellStateMachine object can't find a load cell connected to this system if will ask the user to plug one in as part of this state.
    /// </summary>
    public sealed class ConnectingToDeviceState : BaseState
    {
        private readonly LoadCellStateMachine _context;

        private readonly ConditionallyNotifyOptions _interestingDetectionOptions =
            new ConditionallyNotifyOptions(5);

        public ConnectingToDeviceState(LoadCellStateMachine context)
        {
            _context = context;
            MainStatus = "Connecting to Force Cell";
        }

        public override ConnectivityStatus Status { get; }

        public override async Task ApplyState()
        {
            // The outer try catches the pairing and intervention exceptions, including those
            // rethrown from the AggregateException handler below.
            try
            {
                // According to the interwebs this gets caught up the stacktrace!
                try
                {
                    // This will let us report on how we are getting connected without knowing the specifics
                    var progress = new Progress<string>(s =>
                    {
                        SubStatus = s.ToString();
                    });

                    var forceCellTrier = new ForceCellTrier(_context.SourceState, _context.Logger,
                        _context.SearchForBluetooth, _context.OpsLogger);

                    // With NotSpecified only the identifier is known, so the trier probes by
                    // identifier. Otherwise the full connector/source pair is tried.
                    var findResult = _context.ConnectorSourcePair.Format switch
                    {
                        HardwareFormat.NotSpecified =>
                            await forceCellTrier.TryForceCell(_context.ConnectorSourcePair.DataSourceIdentifier,
                                progress).ConfigureAwait(true),
                        _ => await forceCellTrier.TryForceCell(_context.ConnectorSourcePair, progress)
                            .ConfigureAwait(true)
                    };

                    if (findResult.Found)
                    {
                        // Reporting is gated by _interestingDetectionOptions. The log is reset
                        // afterwards so the same text is not reported again on the next detection.
                        if (_context.Logger.IsInteresting)
                        {
                            NotifyExceptionConditionally(() =>
                                new Galroza.Util.NotifyException.NotifyExceptionEventArgs(
                                    "Interesting Communications Board Detection",
                                    new Exception(_context.Logger.Log)),
                                _interestingDetectionOptions);

                            _context.Logger.ResetLog();
                        }

                        await _context.HardwareIsReady(findResult);
                    }
                    else
                    {
                        await _context.ConnectFailed(findResult);
                    }
                }
                catch (AggregateException ae)
                {
                    foreach (var e in ae.InnerExceptions)
                    {
                        // Rethrows the inner exception with its original stack trace so the typed
                        // catches below can match it. Throw leaves the loop, so only the first
                        // inner exception is ever rethrown. Exceptions of any other type propagate
                        // to the caller.
                        ExceptionDispatchInfo.Capture(e).Throw();
                    }
                }
            }
            catch (NeedsPairingException)
            {
                _context.PairDevice();
            }
            catch (NeedsPairUnpairWorkaroundException ex)
            {
                _context.PerformPairUnpairWorkaround(ex);
            }
            catch (NeedsInterventionException ex)
            {
                await _context.NeedsUserIntervention(ex, null);
            }
        }
    }
}
