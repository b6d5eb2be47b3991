/*
 * Tests DataSourceState, which merges identifiers returned by a discovery delegate with remembered
 * sources into one table and decides which identifiers may be tried for a hardware piece. Also
 * tests parsing a remembered-source string into an identifier, hardware piece and format. The
 * first test changes the list its delegate captured between discoveries, so each discovery sees
 * different hardware. A remembered string holds the identifier, then "|", then a description of
 * its reader and parser.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.RememberedSource;
using Galroza.Services.ForceCell.Scx11;
using Xunit;

namespace Galroza.Tests.Hardware
{
    public class DataSourceTests
    {
        [Fact]
        public async Task DiscoveryAndRememberedSourcesMakeTheSourceTable()
        {
            var found = new List<string> { "Serial:COM3:WiredUsb" };
            // The delegate ignores the remembered list it receives and returns a copy of found, so
            // edits to found show at the next PerformDiscovery.
            var state = new DataSourceState(remembered => Task.FromResult(new List<string>(found)),
                new List<string> { "Serial:COM5:WiredUsb|LaurelCommandReader:LaurelParser" });

            await state.PerformDiscovery(HardwareLogger.LoadCell);

            // The table holds the discovered COM3 and the remembered COM5, with only the part
            // before "|" kept as the identifier.
            Assert.Equal(new[] { "Serial:COM3:WiredUsb", "Serial:COM5:WiredUsb" }, state.SourceIdentifiers.OrderBy(s => s));
            Assert.True(state.CanSourceBeTried("Serial:COM3:WiredUsb", HardwarePiece.LoadCell));
            // A remembered source that this discovery didn't find can't be tried. Opening it
            // anyway gives DataSourceDoesNotExistException along with a source object that carries
            // the identifier.
            Assert.False(state.CanSourceBeTried("Serial:COM5:WiredUsb", HardwarePiece.LoadCell));
            var (missing, error) = await state.TryOpenSource("Serial:COM5:WiredUsb", HardwarePiece.LoadCell,
                new InMemoryJankLogger(), HardwareLogger.LoadCell);
            Assert.IsType<DataSourceDoesNotExistException>(error);
            Assert.Equal("Serial:COM5:WiredUsb", missing.SourceIdentifier);

            found[0] = "Serial:COM5:WiredUsb";
            await state.PerformDiscovery(HardwareLogger.LoadCell);

            // Now COM5 is found and COM3 isn't. COM3 answers false rather than throwing, so it
            // stays in the table, while an identifier never seen, COM8, throws
            // ShouldNeverHappenException.
            Assert.False(state.CanSourceBeTried("Serial:COM3:WiredUsb", HardwarePiece.LoadCell));
            Assert.True(state.CanSourceBeTried("Serial:COM5:WiredUsb", HardwarePiece.LoadCell));
            Assert.Throws<Galroza.Util.Exceptions.ShouldNeverHappenException>(
                () => state.CanSourceBeTried("Serial:COM8:WiredUsb", HardwarePiece.LoadCell));
        }

        [Fact]
        public async Task ASourceThatCannotOpenIsReportedAndFreed()
        {
            var state = new DataSourceState(_ => Task.FromResult(new List<string> { "Serial:COM9:WiredUsb" }), new List<string>());
            await state.PerformDiscovery(HardwareLogger.MotorController);

            var (source, error) = await state.TryOpenSource("Serial:COM9:WiredUsb", HardwarePiece.MotorController,
                new InMemoryJankLogger(), HardwareLogger.MotorController);

            Assert.NotNull(error);
            // The open fails here, yet a logging source object comes back, not ready, together
            // with the error.
            Assert.IsType<LoggingDataReadWriteSource>(source);
            Assert.False(source.IsReady);
            // After the failed open the identifier is free again and can be tried, even for a
            // different hardware piece than the one that attempted it.
            Assert.True(state.CanSourceBeTried("Serial:COM9:WiredUsb", HardwarePiece.LoadCell));
        }

        [Fact]
        public void RememberedSourcesAreParsedIntoSourceAndFormat()
        {
            const string loadCell = "Serial:COM4:WiredUsb|Level3Rev2Reader:Level3Rev2Parser";
            // DetermineRememberedSourceParser takes a builder function and returns a parser, or
            // null when the string doesn't suit it. ParseRememberedSource then splits the string.
            var loadCellPair = SourceParserFinderService
                .DetermineRememberedSourceParser(loadCell, HardwareFindResultFactory.ParseReaderBuilder)
                .ParseRememberedSource(loadCell);

            Assert.Equal("Serial:COM4:WiredUsb", loadCellPair.DataSourceIdentifier);
            Assert.Equal(HardwarePiece.LoadCell, loadCellPair.HardwarePiece);
            // The "Level3Rev2Reader:Level3Rev2Parser" part makes this a load cell in Level3
            // format.
            Assert.Equal(HardwareFormat.Level3, loadCellPair.Format);

            const string motor = "Serial:COM6:WiredUsb|Scx11Source";
            var motorPair = SourceParserFinderService
                .DetermineRememberedSourceParser(motor, s => Scx11Source.ParseBuilder(s))
                .ParseRememberedSource(motor);

            Assert.Equal(HardwarePiece.MotorController, motorPair.HardwarePiece);
            Assert.Equal(HardwareFormat.Scx11, motorPair.Format);
            // The same Scx11Source part behind a ttyUSB0 port instead of a COMn port yields no
            // parser.
            Assert.Null(SourceParserFinderService.DetermineRememberedSourceParser("Serial:ttyUSB0:WiredUsb|Scx11Source",
                s => Scx11Source.ParseBuilder(s)));
        }
    }
}
