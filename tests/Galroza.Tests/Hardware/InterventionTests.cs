/*
 * Checks how load-cell connection failures are sorted into kinds and turned into user guidance. A
 * small fake IIntervenable holds a failure list of not-found results for one serial load cell, so
 * the intervention queries under test see exactly the failures each test adds. Further tests check
 * that intervention steps run out after their allowed attempts, and that the remote wizard's text
 * follows the game controller's state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.LoadCell.Connecting;
using Galroza.Services.GameController;
using Xunit;

namespace Galroza.Tests.Hardware
{
    public class InterventionTests
    {
        /// <summary>
        /// Test double whose failure list is the only input the intervention queries read;
        /// RememberedSource is fixed and Status starts as ConnectionError, so every query sees a
        /// known source that is not connected.
        /// </summary>
        private class Intervenable : IIntervenable<IForceCellReader>
        {
            public List<HardwareFindResult<IForceCellReader>> Failures { get; } = new List<HardwareFindResult<IForceCellReader>>();
            public Task NeedsUserIntervention(NeedsInterventionException nie, ObservableCollection<ButtonDescription> replacementButtons = null) => Task.CompletedTask;
            public IEnumerable<HardwareFindResult<IForceCellReader>> ConnectionFailures => Failures;
            public string RememberedSource => "Serial:COM3:WiredUsb|LaurelCommandReader:LaurelParser";
            public Task ResetRememberedSource(bool reconnect = true) => Task.CompletedTask;
            public ConnectivityStatus Status { get; set; } = ConnectivityStatus.ConnectionError;

            /// <summary>
            /// Each call appends one not-found result with CouldNotOpen for the same COM3 load-cell
            /// source; only the exception differs, so the queries must classify failures by
            /// exception type.
            /// </summary>
            public void Fail(Exception reason) => Failures.Add(HardwareFindResultFactory.CreateNotFoundResult<IForceCellReader>(
                new HardwareConnectorSourcePair("Serial:COM3:WiredUsb", HardwarePiece.LoadCell, HardwareFormat.Laurel),
                ConnectivityAttemptStatus.CouldNotOpen, reason, null));
        }

        [Fact]
        public void FailuresAreSortedIntoKindsSkippingOtherPiecesAndOptionallyTimeouts()
        {
            var intervenable = new Intervenable();
            // This failure belongs to another hardware piece, and the test name says such failures
            // are skipped when sorting.
            intervenable.Fail(new InUseByOtherHardwarePieceException("in use"));
            intervenable.Fail(new TimeoutException());
            intervenable.Fail(new InitializationException(InitializationErrorType.NoDataRead));

            Assert.True(intervenable.CouldNotRead());
            Assert.True(intervenable.TimedOut());
            Assert.False(intervenable.DidNotExist(true));
            Assert.False(intervenable.IsConnected());
            // The bool argument decides whether timeouts are listed: false leaves the
            // TimeoutException entry out, true includes it.
            Assert.Contains("An error occurred while initialing the load cell", intervenable.ListFailures("Force", false));
            Assert.DoesNotContain("TimeoutException", intervenable.ListFailures("Force", false));
            Assert.Contains("TimeoutException", intervenable.ListFailures("Force", true));

            // Removes the timeout and initialization failures and leaves only the in-use one, so
            // the missing-source check below depends on the newly added failure alone.
            intervenable.Failures.RemoveRange(1, 2);
            intervenable.Fail(new DataSourceDoesNotExistException("gone"));
            Assert.True(intervenable.RememberedSourceDoesNotExist(false));
        }

        [Fact]
        public void StepsRunOutAfterTheirAttemptsAndUnlistedProblemsHaveNone()
        {
            var steps = new InterventionSteps();

            // totalNumberOfTries is 1 here, so asking for attempt 2 of the same problem gives no
            // further intervention.
            var first = steps.StepsFor(AssumedProblem.HomeFindingRequired, 1);
            Assert.True(first.needsIntervention);
            Assert.Equal(1, first.totalNumberOfTries);
            Assert.False(steps.StepsFor(AssumedProblem.HomeFindingRequired, 2).needsIntervention);
            // A problem with no listed steps needs no intervention, even on its first attempt.
            Assert.False(steps.StepsFor(AssumedProblem.UncategorizedProblem, 1).needsIntervention);
        }

        [Fact]
        public void TheRemoteWizardAsksToPlugInOrRestart()
        {
            var controller = new TestController();
            var wizard = new GameControllerInterventionWizard(controller);

            // The wizard is built before the controller changes and read afterwards, so its
            // properties must reflect the controller's current state.
            controller.IsNeeded = true;

            Assert.Equal("Connect GALROZA Remote", wizard.Title);
            Assert.StartsWith("Plug the GALROZA remote", wizard.InstructionSteps[0]);
            Assert.False(wizard.NextActionVisible);

            // Plugging in and then requiring a restart switches the wizard from the connect prompt
            // to the restart prompt, which also shows the next-action button.
            controller.Plug(true);
            controller.NeedRestart();

            Assert.Equal("Computer Restart Required", wizard.Title);
            Assert.Equal("Restart Computer", wizard.NextActionTitle);
            Assert.True(wizard.NextActionVisible);
        }
    }
}
