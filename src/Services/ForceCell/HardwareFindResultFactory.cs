/*
 * Builds HardwareFindResult values for the found, not-found, simulated and mock cases, and wires
 * force cell readers to their parsers. A reader name string is mapped to a piece and format by
 * ParseReaderBuilder, and that format is then mapped to a reader factory by
 * GetReaderBuilderFromFormat. MachineRange is static state shared by every call. It must be set
 * before CreateRngForceCellReader if the simulated reader should sweep the machine's real range.
 */
using System;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Util.Arguments;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Laurel;
using Galroza.Services.ForceCell.Level3;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell
{
    public static class HardwareFindResultFactory
    {
        /// <summary>
        /// Stays null until SetMachineRangeOfMotion is called. In that case the simulated reader
        /// falls back to its own default range of 0 to 38.
        /// </summary>
        private static RangeOfMotion MachineRange { get; set; }
        public static void SetMachineRangeOfMotion(RangeOfMotion range)
        {
            MachineRange = range;
        }

        internal static HardwareFindResult<TDeviceCommunication> CreateNotFoundResult<TDeviceCommunication>(
            HardwareConnectorSourcePair pair,
            ConnectivityAttemptStatus status,
            Exception failureReason,
            IDataReadWriteSource dataSource) where TDeviceCommunication : IReaderIdentifier
        {
            // The device is left at its default (null for reference types) and PortName is null,
            // while the pair, data source, status and exception are kept so the caller can report
            // which probe failed and why.
            return new HardwareFindResult<TDeviceCommunication>
            {
                Hardware = default(TDeviceCommunication),
                DataSource = dataSource,
                Found = false,
                PortName = null,
                FailureReason = failureReason,
                HardwareConnectorSourcePair = pair,
                Status = status
            };
        }

        internal static HardwareFindResult<IForceCellReader> CreateRngForceCellReader()
        {
            // Found stays false even though Hardware holds a live simulated reader and Status is
            // Working. No port or data source is attached, and the pair uses an empty identifier.
            return new HardwareFindResult<IForceCellReader>
            {
                Found = false,
                Hardware = new RngSimulatedForceCellReader(MachineRange),
                Status = ConnectivityAttemptStatus.Working,
                HardwareConnectorSourcePair =
                    new HardwareConnectorSourcePair(string.Empty, HardwarePiece.LoadCell, HardwareFormat.NotSpecified)
            };
        }

        internal static HardwareFindResult<IMotorController> CreateMockMotorController(decimal openPosition)
        {
            var mockController = new MockMotorController();
            // The controller is initialized here, before it is wrapped, using the given open
            // position and an empty progress reporter.
            mockController.Initialize(openPosition, true, new Progress<(int, int)>());

            // Unlike the simulated reader result, this one sets Found to true.
            return new HardwareFindResult<IMotorController>()
            {
                Found = true,
                Hardware = mockController,
                Status = ConnectivityAttemptStatus.Working,
                HardwareConnectorSourcePair = new HardwareConnectorSourcePair(string.Empty, HardwarePiece.MotorController, HardwareFormat.NotSpecified)
            };
        }

        internal static HardwareFindResult<TDeviceCommunication> CreateFoundResult<TDeviceCommunication>(
            string portName,
            TDeviceCommunication reader,
            HardwareConnectorSourcePair pair,
            IDataReadWriteSource dataSource) where TDeviceCommunication : IReaderIdentifier
        {
            // This is the only factory path that records a port name along with the data source.
            return new HardwareFindResult<TDeviceCommunication>
            {
                Hardware = reader,
                Found = true,
                Status = ConnectivityAttemptStatus.Working,
                PortName = portName,
                HardwareConnectorSourcePair = pair,
                DataSource = dataSource
            };
        }

        internal static ParsedForceReader MakeLevel3Rev2Reader(IDataReadWriteSource dataReader, IJankLogger logger)
        {
            // Each factory pairs a format-specific command reader with the matching parser, gives
            // both the same logger, and wraps them in a ParsedForceReader. The signature matches
            // what HardwareConnectorBuilder is constructed with.
            return new ParsedForceReader(new Level3Rev2Reader(dataReader, logger), new Level3Rev2Parser(logger), logger);
        }

        internal static ParsedForceReader MakeLaurelCommandReader(IDataReadWriteSource dataSource, IJankLogger logger)
        {
            return new ParsedForceReader(new LaurelCommandReader(dataSource, logger), new LaurelParser(logger), logger);
        }

        internal static (HardwarePiece hardwarePiece, HardwareFormat hardwareFormat) ParseReaderBuilder(
            string readerPart)
        {
            // Matching is by prefix, so a name such as Level3 followed by any suffix still maps to
            // (LoadCell, Level3).
            if (readerPart.StartsWith("Level3"))
            {
                return (HardwarePiece.LoadCell, HardwareFormat.Level3);
            }

            // Three distinct name families all collapse to the Laurel format. For example, a name
            // beginning with ContinuousLaurel yields (LoadCell, Laurel).
            if (readerPart.StartsWith("Beaudry") ||
                readerPart.StartsWith("ContinuousLaurel") ||
                readerPart.StartsWith("LaurelCommand"))
            {
                return (HardwarePiece.LoadCell, HardwareFormat.Laurel);
            }

            // Any other prefix fails here instead of returning a default pair.
            throw new NotSupportedException("Can't parse reader builder from: " + readerPart);
        }

        internal static HardwareConnectorBuilder<IForceCellReader> GetReaderBuilderFromFormat(HardwareFormat format)
        {
            // Only Laurel and Level3, the two formats ParseReaderBuilder can return, are accepted.
            // NotSpecified and every other value throw NotSupportedException.
            switch (format)
            {
                case HardwareFormat.Laurel:
                    return new HardwareConnectorBuilder<IForceCellReader>(MakeLaurelCommandReader);
                case HardwareFormat.Level3:
                    return new HardwareConnectorBuilder<IForceCellReader>(MakeLevel3Rev2Reader);
                default:
                    throw new NotSupportedException($"Can't parse reader builder from: {format}");

            }
        }
    }
}
