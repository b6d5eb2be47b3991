/*
 * Drives LoadCellStateMachine through discovery while no serial ports are listed, checking the
 * simulated fallback, the error state for a remembered source that cannot be found, and the views
 * built on that state. Build wires one machine with its ExerciseMetrics and a DataSourceState
 * whose port lister returns an empty list, so any remembered source is missing. The intervention
 * wizard and the force status icon read the machine's failures and the shared DataSourceState to
 * choose their text and where to navigate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Controls.HardwareStatus.Force;
using Galroza.Infrastructure;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Calibration;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Statistics;
using Xunit;

namespace Galroza.Tests.Hardware
{
    /// <summary>
    /// Shares an xUnit collection with the motor state machine tests, so those two classes do not
    /// run in parallel with each other.
    /// </summary>
    [Collection("Hardware state machines")]
    public class LoadCellStateMachineTests
    {
        private static (LoadCellStateMachine Machine, ExerciseMetrics Metrics, DataSourceState Sources) Build(params string[] remembered)
        {
            var metrics = new ExerciseMetrics();
            // The lister ignores its argument and returns no ports; the remembered strings are the
            // sources the machine is given to try.
            var sources = new DataSourceState(_ => Task.FromResult(new List<string>()), remembered.ToList());
            var machine = new LoadCellStateMachine(
                ConsoleUiThreadInvoker.Instance,
                ConsoleUiThreadInvoker.Build<ForceCellReadResult>,
                new InMemoryJankLogger(),
                new MachineOptions(),
                new GlobalStateCalibrationDetector(),
                new SingleStreamReadingAccumulator(metrics, ConsoleUiThreadInvoker.Instance),
                false,
                sources,
                new FakePowerHandler());
            return (machine, metrics, sources);
        }

        [Fact]
        public void WithNothingFoundTheSimulatedLoadCellGetsReadyAndReads()
        {
            var (machine, metrics, _) = Build();
            try
            {
                // With no remembered source and fallback allowed, the machine is expected to use a
                // simulated load cell that reports encoder positions.
                machine.Initialize(null, canFallBackToRng: true);

                Assert.True(Wait.Until(() => machine.IsReady));
                Assert.Equal(ConnectivityStatus.Connected, machine.Status);
                Assert.True(Wait.Until(() => metrics.CurrentReading.DidRead));
                Assert.True(metrics.HasEncoderPosition);
            }
            finally
            {
                // Dispose in finally releases the machine even if an assertion fails.
                machine.Dispose();
            }
        }

        [Fact]
        public void AMissingRememberedLoadCellNeedsInterventionAndTheWizardWalksItsSteps()
        {
            const string remembered = "Serial:COM9:WiredUsb|LaurelCommandReader:LaurelParser";
            var (machine, _, sources) = Build(remembered);
            // COM9 is never listed, so initialization ends in ConnectionError and the failure
            // counts as a missing source.
            machine.Initialize(remembered);

            Assert.True(Wait.Until(() => machine.Status == ConnectivityStatus.ConnectionError));
            Assert.False(machine.IsReady);
            Assert.Equal("Status: COM9 is not available.", machine.MainStatus);
            Assert.Contains(machine.Buttons, b => b.Label == "Try Connecting Again");
            Assert.True(machine.DidNotExist(false));

            var wizard = new SingleSourceInterventionWizard(machine, sources);
            Assert.Equal("Reconnect Attempt (1 of 2)", wizard.Title);
            Assert.StartsWith("Open the device manager", wizard.InstructionSteps[0]);

            // Pages change asynchronously after NextAction: attempt 1 of 2, then 2 of 2, then the
            // support page, whose single step names the problem code.
            wizard.NextAction();
            Assert.True(Wait.Until(() => wizard.Title == "Reconnect Attempt (2 of 2)"));
            Assert.StartsWith("Check and make sure", wizard.InstructionSteps[0]);

            wizard.NextAction();
            Assert.True(Wait.Until(() => wizard.Title == "Contact GALROZA Support"));
            Assert.Contains("LaurelOnlyNoComPort", wizard.InstructionSteps.Single());
        }

        [Fact]
        public void TheForceIconPointsAtTheWizardWhileTheLoadCellNeedsIntervention()
        {
            const string remembered = "Serial:COM9:WiredUsb|Level3Rev2Reader:Level3Rev2Parser";
            var (machine, _, sources) = Build(remembered);
            // The wizard and icon are built before Initialize, so the icon must follow the
            // machine's later failure.
            var wizard = new SingleSourceInterventionWizard(machine, sources);
            var icon = new ForceStatusIconViewModel(machine, wizard);

            machine.Initialize(remembered);

            Assert.True(Wait.Until(() => icon.Status == IconStatus.Error));
            Assert.Equal("InterventionStatus", icon.WhereToNavigateTo.Item1);
            Assert.Same(wizard, icon.WhereToNavigateTo.Item2["wizard"]);
            Assert.True(icon.ClickCommand.CanExecute(null));
        }
    }
}
