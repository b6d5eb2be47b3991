/*
 * Runs the load-cell readers against a scripted source: Laurel readers send a command and parse
 * the reply line, while Level3 readers parse comma-separated frames ended by a semicolon and must
 * line up on that separator. Readers come from HardwareFindResultFactory, either by format or from
 * a specific builder, each with an in-memory jank logger. Later tests pass readings through
 * LoadCellHardwareStats into the accumulator and metrics to check tare and tally, and run the
 * async orchestrator to confirm it raises TimedOut when no valid reading arrives.
 */
using System;
using System.Threading;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Statistics;
using Xunit;

namespace Galroza.Tests.Hardware
{
    public class LoadCellReadingTests
    {
        [Fact]
        public void LaurelAndLevel3FramesBecomeReadings()
        {
            // The source answers only the exact Laurel read command; any other write gets null.
            var laurelSource = new ScriptedSource(cmd => cmd == "*1B1\r\n" ? " -1843.94\r\n" : null);
            var laurel = HardwareFindResultFactory.GetReaderBuilderFromFormat(HardwareFormat.Laurel)(laurelSource, new InMemoryJankLogger());

            var laurelReading = laurel.ReadForce(CancellationToken.None);

            Assert.True(laurelReading.DidRead);
            // The reply -1843.94 is expected as -1843, so the fraction is dropped rather than
            // rounded.
            Assert.Equal(-1843, laurelReading.ForceValue);
            Assert.False(laurelReading.HasEncoder);
            Assert.Equal("Serial:COM7:WiredUsb|LaurelCommandReader:LaurelParser", laurel.ReaderIdentifier);

            var level3Source = new ScriptedSource();
            // The frame holds three comma-separated fields ended by ';': the force field 0123 is
            // read as hex 0x123 = 291, the encoder field becomes 2.503, and the speed field 05 is
            // expected as 50.
            level3Source.Feed("0123,0456,05;");
            var level3 = HardwareFindResultFactory.GetReaderBuilderFromFormat(HardwareFormat.Level3)(level3Source, new InMemoryJankLogger());

            var level3Reading = level3.ReadForce(CancellationToken.None);

            Assert.True(level3Reading.DidRead);
            Assert.Equal(0x123, level3Reading.ForceValue);
            Assert.Equal(2.503, level3Reading.EncoderValue, 3);
            Assert.True(level3Reading.HasSpeed);
            Assert.Equal(50, level3Reading.SpeedValue);
        }

        [Fact]
        public void Level3ReaderLinesUpOnTheSeparatorAndKeepsSplitFrames()
        {
            var source = new ScriptedSource();
            var reader = HardwareFindResultFactory.MakeLevel3Rev2Reader(source, new InMemoryJankLogger());

            // The leading '56,0A;' is the tail of an earlier frame; the reader skips past its ';'
            // and returns the next full frame, where force is 0x100 = 256 and speed 03 is expected
            // as 30.
            source.Feed("56,0A;0100,0200,03;");
            var first = reader.ReadForce(CancellationToken.None);
            // A frame missing its closing ';' gives no reading, but its text is kept and joined
            // with '0F;' so the next read returns force 0x200; a speed field of 0F is expected to
            // give no speed.
            source.Feed("0200,0300,");
            var partial = reader.ReadForce(CancellationToken.None);
            source.Feed("0F;");
            var second = reader.ReadForce(CancellationToken.None);

            Assert.Equal(0x100, first.ForceValue);
            Assert.Equal(30, first.SpeedValue);
            Assert.False(partial.DidRead);
            Assert.True(second.DidRead);
            Assert.Equal(0x200, second.ForceValue);
            Assert.False(second.HasSpeed);
        }

        [Fact]
        public void Level3ReaderDropsThirteenCharactersWithoutASeparatorAndLinesUpOnTheNextFrame()
        {
            var source = new ScriptedSource();
            var reader = HardwareFindResultFactory.MakeLevel3Rev2Reader(source, new InMemoryJankLogger());

            // Thirteen characters with no ';' are dropped as one failed read, and the well-formed
            // frame that follows is read normally.
            source.Feed("0123456789ABC");
            var garbage = reader.ReadForce(CancellationToken.None);
            source.Feed("0100,0200,03;");
            var reading = reader.ReadForce(CancellationToken.None);

            Assert.False(garbage.DidRead);
            Assert.True(reading.DidRead);
            Assert.Equal(0x100, reading.ForceValue);
        }

        [Fact]
        public void LaurelReaderSwitchesToCarriageReturnAndReportsGarbageAsHardwareError()
        {
            // A reply ending only in a carriage return must still parse; +0012.50 is expected as
            // 12.
            var crOnly = new ScriptedSource(cmd => " +0012.50\r");
            var reader = HardwareFindResultFactory.MakeLaurelCommandReader(crOnly, new InMemoryJankLogger());

            var reading = reader.ReadForce(CancellationToken.None);

            Assert.True(reading.DidRead);
            Assert.Equal(12, reading.ForceValue);

            // An unparseable reply ends with DidRead false and HardwareError set, after the reader
            // has written ten commands to the source in all.
            var garbage = new ScriptedSource(cmd => "ERR\r\n");
            var garbageReading = HardwareFindResultFactory.MakeLaurelCommandReader(garbage, new InMemoryJankLogger())
                .ReadForce(CancellationToken.None);

            Assert.False(garbageReading.DidRead);
            Assert.True(garbageReading.HardwareError);
            Assert.Equal(10, garbage.Written.Count);
        }

        [Fact]
        public void AccumulatedReadingsAreTaredAndTallied()
        {
            var metrics = new ExerciseMetrics();
            var accumulator = new SingleStreamReadingAccumulator(metrics, ConsoleUiThreadInvoker.Instance);
            var source = new ScriptedSource();
            var stats = new LoadCellHardwareStats(HardwareFindResultFactory.MakeLevel3Rev2Reader(source, new InMemoryJankLogger()));
            accumulator.LoadCellStats = stats;

            // Raw values are hex: 0x1F4 = 500 becomes the tare, 0x28A = 650 arrives before
            // accumulating starts, and 0x2BC = 700 gives Force 700 - 500 = 200 and a Max of 200.
            source.Feed("01F4,0000,0B;");
            stats.Read(CancellationToken.None);
            metrics.Tare();
            source.Feed("028A,0000,0B;");
            stats.Read(CancellationToken.None);
            metrics.StartAccumulating();
            source.Feed("02BC,0000,0B;");
            stats.Read(CancellationToken.None);
            // Tally runs after the last read; the test then expects two points in the graph data.
            stats.Tally();

            Assert.Equal(700, metrics.RawForce);
            Assert.Equal(200, metrics.Force);
            Assert.Equal(200, metrics.Max);
            Assert.Equal(2, metrics.GraphModeData.Count);
        }

        [Fact]
        public void ReadingsThatStopArrivingTimeOut()
        {
            // Every reply is unparseable, so no reading ever succeeds and only the 300 ms timeout
            // can fire.
            var source = new ScriptedSource(cmd => "ABCDEFGH.\r\n");
            var stats = new LoadCellHardwareStats(HardwareFindResultFactory.MakeLaurelCommandReader(source, new InMemoryJankLogger()));
            var timer = new ConsoleUiThreadInvoker();
            var orchestrator = new AsyncLoopReadingOrchestrator<ForceCellReadResult>(timer, timer, stats, new InMemoryJankLogger())
            {
                TimeoutInterval = TimeSpan.FromMilliseconds(300)
            };
            var timedOut = false;
            orchestrator.TimedOut += (s, e) => timedOut = true;

            orchestrator.Start();
            try
            {
                // Stop sits in finally so the read loop ends even if the wait fails.
                Assert.True(Wait.Until(() => timedOut, 5000));
            }
            finally
            {
                orchestrator.Stop();
            }
        }
    }
}
