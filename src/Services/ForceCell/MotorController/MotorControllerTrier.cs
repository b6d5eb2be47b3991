/*
 * Opens a data source for a motor controller, tries to initialize it as an Scx11, and turns the
 * outcome into a HardwareFindResult. The identifier overload is for an unknown format and reports
 * progress out of 10, while the pair overload keeps the caller's format and reports out of 5. Both
 * overloads log start, failure or success to the hardware logger, and both close the source again
 * when initialization fails. An open failure returns before anything is closed. The open position
 * and fast-connect flag given to the constructor are passed to every initialization.
 */
using System;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell.MotorController
{
    public class MotorControllerTrier : LoggerAwareBase
    {
        private readonly DataSourceState _dataSources;
        private readonly decimal _openPosition;
        private readonly bool _useFastConnect;

        private readonly HardwareLogger _opsLogger;

        public MotorControllerTrier(DataSourceState dataSources, IJankLogger logger, decimal openPosition, bool useFastConnect,
            HardwareLogger opsLogger) : base(logger)
        {
            _dataSources = dataSources;
            _openPosition = openPosition;
            _useFastConnect = useFastConnect;
            _opsLogger = opsLogger;
        }

        /// <summary>
        /// Any open failure or failed initialization is reported with HardwareFormat.NotSpecified,
        /// because no format was confirmed; only a successful Scx11 initialization yields a found
        /// result.
        /// </summary>
        public async Task<HardwareFindResult<IMotorController>> TryMotorController(string dataSourceIdentifier,
            IProgress<(int current, int outOf)> progress)
        {
            //this method should be used if you don't know what the HardwareFormat should be.
            progress.Report((1, 10));
            _opsLogger.ReadSourceConnectStart(dataSourceIdentifier);

            // ConfigureAwait(true) resumes on the captured context, so the following progress
            // report and logging run where the caller started.
            var (dataSource, tryOpenException) = await _dataSources
                .TryOpenSource(dataSourceIdentifier, HardwarePiece.MotorController, Logger, _opsLogger)
                .ConfigureAwait(true);

            if(tryOpenException != null)
            {
                _opsLogger.ReadSourceConnectFailed(dataSourceIdentifier, "Failed to open after several retries.");
                return HardwareFindResultFactory.CreateNotFoundResult<IMotorController>(
                    new HardwareConnectorSourcePair(dataSourceIdentifier, HardwarePiece.MotorController, HardwareFormat.NotSpecified),
                    ConnectivityAttemptStatus.CouldNotOpen, tryOpenException,
                    dataSource);
            }

            //Scx11 is the only thing we know about at this point...
            progress.Report((2, 10));
            // Scx11 is tried with a pair naming that format. On failure, its FailureReason is
            // carried into a fresh not-found result instead of returning this one.
            var initializeResult = await AttemptInitialize(
                new HardwareConnectorSourcePair(dataSourceIdentifier, HardwarePiece.MotorController, HardwareFormat.Scx11),
                dataSource, progress);

            if(initializeResult.Found)
            {
                _opsLogger.ReadSourceConnectSucceeded(dataSourceIdentifier, "Scx11");
                return initializeResult;
            }

            _opsLogger.ReadSourceConnectFailed(dataSourceIdentifier,
                "Either no data was read off the device or the data read doesn't match a known communications board");
            // On success the source stays open, since the found result hands it on together with
            // the hardware.
            _dataSources.CloseSource(dataSource, HardwarePiece.MotorController);

            return HardwareFindResultFactory.CreateNotFoundResult<IMotorController>(
                new HardwareConnectorSourcePair(dataSourceIdentifier, HardwarePiece.MotorController, HardwareFormat.NotSpecified),
                ConnectivityAttemptStatus.InitializationFailed, initializeResult.FailureReason,
                dataSource);
        }

        public async Task<HardwareFindResult<IMotorController>> TryMotorController(HardwareConnectorSourcePair pair,
            IProgress<(int current, int outOf)> progress)
        {
            //this method assumes you already know the HardwareFormat.
            progress.Report((1, 5));
            _opsLogger.ReadSourceConnectStart(pair.DataSourceIdentifier);

            var (dataSource, tryOpenException) = await _dataSources
                .TryOpenSource(pair.DataSourceIdentifier, HardwarePiece.MotorController, Logger, _opsLogger)
                .ConfigureAwait(true);

            if(tryOpenException != null)
            {
                _opsLogger.ReadSourceConnectFailed(pair.DataSourceIdentifier, "Failed to open after several retries.");
                return HardwareFindResultFactory.CreateNotFoundResult<IMotorController>(
                    pair, ConnectivityAttemptStatus.CouldNotOpen, tryOpenException,
                    dataSource);
            }

            progress.Report((2, 5));
            var initializeResult = await AttemptInitialize(pair, dataSource, progress);

            // Unlike the identifier overload, a failed initialization here is returned as is,
            // keeping the caller's pair and the InitializationFailed status it already carries.
            if(!initializeResult.Found)
            {
                _opsLogger.ReadSourceConnectFailed(pair.DataSourceIdentifier,
                    "Could not initialize the motor controller.  Perhaps this isn't one?");
                _dataSources.CloseSource(dataSource, HardwarePiece.MotorController);

                return initializeResult;
            }

            // The logged name is the runtime type of the initialized hardware.
            _opsLogger.ReadSourceConnectSucceeded(pair.DataSourceIdentifier, initializeResult.Hardware.GetType().Name);
            return initializeResult;
        }

        /// <summary>
        /// This always builds an Scx11 source, whatever format the pair names; the pair is only
        /// copied into the result.
        /// </summary>
        private async Task<HardwareFindResult<IMotorController>> AttemptInitialize(HardwareConnectorSourcePair pair,
            IDataReadWriteSource dataReader,
            IProgress<(int current, int outOf)> progress)
        {
            var potentialSource = Scx11Source.GetScx11Source(dataReader, Logger);
            // Initialize runs inside Task.Run, off the caller's context. It receives the same
            // progress object, so its reports follow the ones the callers already made.
            return await Task.Run(() =>
            {
                //Attempt to initialize the source as an Scx11
                var initializeResult = potentialSource.Initialize(_openPosition, _useFastConnect, progress);

                return initializeResult.WasSuccess
                    ? HardwareFindResultFactory.CreateFoundResult<IMotorController>(potentialSource.ReaderIdentifier, potentialSource,
                        pair, dataReader)
                    : HardwareFindResultFactory.CreateNotFoundResult<IMotorController>(pair,
                        ConnectivityAttemptStatus.InitializationFailed,
                        initializeResult.FailureVal, dataReader);
            });
        }
    }
}
