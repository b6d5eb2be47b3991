/*
 * Checks MotorControllerStateMachine, alone and alongside a load cell, while no serial ports are
 * listed. BuildMotor wires the machine with the console invoker, the event-stream orchestrator
 * builder and the given DataSourceState. A DualStreamReadingAccumulator joins the motor to
 * ExerciseMetrics; MotorHandler moves the motor, and the accumulator's Position shows where it
 * went. When both remembered devices are missing, the dual-source wizard works from both machines'
 * failures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Calibration;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Statistics;
using Xunit;

namespace Galroza.Tests.Hardware
{
    /// <summary>
    /// Same collection as the load-cell state machine tests, so these never run alongside them.
    /// </summary>
    [Collection("Hardware state machines")]
    public class MotorStateMachineTests
    {
        private static MotorControllerStateMachine BuildMotor(DataSourceState sources) =>
            new MotorControllerStateMachine(
                ConsoleUiThreadInvoker.Instance,
                new InMemoryJankLogger(),
                EventStreamOrchestrator.Build,
                ConsoleUiThreadInvoker.Build<MotorControllerReadResult>,
                sources,
                new FakePowerHandler(),
                false);

        [Fact]
        public async Task WithNothingFoundTheMockMotorGetsReadyAndMovesWhereItIsSent()
        {
            // An empty port list and no remembered sources leave the mock motor as the only option
            // once fallback is allowed.
            var sources = new DataSourceState(_ => Task.FromResult(new List<string>()), new List<string>());
            var motor = BuildMotor(sources);
            var accumulator = new DualStreamReadingAccumulator(new ExerciseMetrics(), motor, ConsoleUiThreadInvoker.Instance);
            try
            {
                motor.Initialize(null, 1.5m, accumulator, allowsMockFallback: true);

                Assert.True(Wait.Until(() => motor.IsReady));
                Assert.Equal(ConnectivityStatus.Connected, motor.Status);
                Assert.True(motor.CanMove);

                var handler = new MotorHandler(motor, accumulator);
                // Asks for position 3 at speed 50 with a status label; true means the move
                // finished, and Position is then polled until it is within 0.01 of 3.0.
                var moved = await handler.MoveTheMotor(3m, 50, "Moving", CancellationToken.None);

                Assert.True(moved);
                Assert.True(Wait.Until(() => System.Math.Abs(accumulator.Position - 3.0) < 0.01));
            }
            finally
            {
                motor.Dispose();
            }
        }

        [Fact]
        public void MissingRememberedDevicesShowTheDualWizard()
        {
            const string rememberedMotor = "Serial:COM8:WiredUsb|Scx11Source";
            const string rememberedLoadCell = "Serial:COM9:WiredUsb|LaurelCommandReader:LaurelParser";
            // Motor and load cell share one DataSourceState holding both remembered sources.
            var sources = new DataSourceState(_ => Task.FromResult(new List<string>()),
                new List<string> { rememberedMotor, rememberedLoadCell });
            var motor = BuildMotor(sources);
            var metrics = new ExerciseMetrics();
            var accumulator = new DualStreamReadingAccumulator(metrics, motor, ConsoleUiThreadInvoker.Instance);
            var loadCell = new LoadCellStateMachine(ConsoleUiThreadInvoker.Instance, ConsoleUiThreadInvoker.Build<ForceCellReadResult>,
                new InMemoryJankLogger(), new MachineOptions(), new GlobalStateCalibrationDetector(), accumulator, false,
                sources, new FakePowerHandler());

            // Both devices point at unlisted ports, so both machines must reach ConnectionError
            // before the checks run.
            motor.Initialize(rememberedMotor, 1.5m, accumulator);
            loadCell.Initialize(rememberedLoadCell);

            Assert.True(Wait.Until(() => motor.Status == ConnectivityStatus.ConnectionError
                                         && loadCell.Status == ConnectivityStatus.ConnectionError));
            Assert.Equal("Status: COM8 is not available.", motor.MainStatus);
            Assert.StartsWith("Try the steps below", motor.SubStatus);
            Assert.Contains(motor.Buttons, b => b.Label == "Open Device Manager");

            // With both machines failing, the dual wizard opens on attempt 1 of 2 with a next
            // action available, and its first step differs from the single-source wizard's.
            var wizard = new DualSourceInterventionWizard(loadCell, motor, sources);

            Assert.Equal("Reconnect Attempt (1 of 2)", wizard.Title);
            Assert.StartsWith("Check and make sure", wizard.InstructionSteps.First());
            Assert.True(wizard.NextActionVisible);
        }
    }
}
