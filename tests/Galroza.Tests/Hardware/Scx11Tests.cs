/*
 * Tests Scx11Source, the motor controller, against a FakeScx11 device that records the uploaded
 * programs, variables and commands, and returns output the test queues. Initialized lets a test
 * change the device before the controller is created, then runs Initialize and fails at once if it
 * didn't succeed. Controller work that depends on device output moves forward only when the test
 * polls, usually through GetPosition, so each test sets device state, polls and then asserts. Most
 * tests call CheckForAlarm in a finally block, so it runs even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Model;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.Scx11;
using Xunit;

namespace Galroza.Tests.Hardware
{
    [Collection("SCX11")]
    public class Scx11Tests
    {
        private static (Scx11Source Controller, FakeScx11 Device) Initialized(Action<FakeScx11> setup = null)
        {
            var device = new FakeScx11();
            setup?.Invoke(device);
            var controller = Scx11Source.GetScx11Source(device, new InMemoryJankLogger());
            // The 1.5 passed here ends up in the device variable POS[4], as the first test checks.
            var result = controller.Initialize(1.5m, false, new Progress<(int, int)>());
            Assert.True(result.WasSuccess, result.FailureVal?.ToString());
            return (controller, device);
        }

        [Fact]
        public void InitializeUploadsTheOnboardProgramsAndAGuaranteedMoveEndsOnTheControllersEvent()
        {
            var (controller, device) = Initialized();
            try
            {
                Assert.True(controller.IsInitialized);
                Assert.True(controller.IsHomeFound);
                // Initialization uploads all eight onboard programs.
                Assert.Equal(new[] { "arxhome", "arxmove", "config", "deadwait", "estop", "osloop", "rdwaitinc", "remotemove" },
                    device.Programs.Keys.OrderBy(k => k));
                // The move program prints this marker when it finishes, and the controller ends
                // the move on it.
                Assert.Equal("sas {{END MOVE}}", device.Programs["arxmove"].First(l => l.Contains("END MOVE")));
                Assert.Equal("1", device.Vars["SIGRUN"]);
                Assert.Equal("1.5", device.Vars["POS[4]"]);
                // Speed starts at 20% of a 0.315 inches-per-second maximum.
                Assert.Equal(0.315m, controller.MaxInchesPerSecond);
                Assert.Equal(20m, controller.Speed.Percentage);

                var events = new List<MotorControllerEventType>();
                controller.EventHappened += (s, e) => events.Add(e.EventType);
                // Moves to 2.5 at 50% speed. The fake completes moves on its own by default.
                var move = controller.GuaranteedMove(new FakeMotorState(controller), 2.5m, MovementSpeed.FromPercentage(50, 0.315m));

                // This poll lets the controller read the move's end marker, so the task is
                // finished when the next lines check it.
                Assert.True(controller.GetPosition().WasSuccess);
                Assert.True(move.IsCompleted);
                Assert.True(move.Result);
                // "N = 2" is the command the move sends to the device, and home finding sends "N =
                // 1".
                Assert.Contains("N = 2", device.Commands);
                Assert.Equal("2.5", device.Vars["POS[3]"]);
                Assert.Equal(2.5m, controller.GetPosition().Result);
                // SpeedSet events are filtered out, so only the begin and end of the move are
                // compared.
                Assert.Equal(new[] { MotorControllerEventType.BeginGuaranteedMove, MotorControllerEventType.EndGuaranteedMove },
                    events.Where(e => e != MotorControllerEventType.SpeedSet));
                // 0.063 is 20% of 0.315, the starting speed rather than the 50% used for the move
                // (0.1575).
                Assert.Equal("0.063", device.Vars["VR"]);
            }
            finally
            {
                controller.CheckForAlarm();
            }
        }

        [Fact]
        public void AnEstopDuringAMoveEndsTheMoveAndStopsMovement()
        {
            var (controller, device) = Initialized();
            try
            {
                // Moves no longer finish on their own, so the estop arrives in the middle of one.
                device.CompleteMoves = false;
                var estopChanges = new List<EstopStatus>();
                controller.EstopStatusChanged += (s, e) => estopChanges.Add(e.Status);
                var move = controller.GuaranteedMove(new FakeMotorState(controller), 2.5m, MovementSpeed.FromPercentage(50, 0.315m));

                // Simulates an estop: input IN8 drops, B is set, and the controller prints its
                // estop marker.
                device.Vars["IN8"] = "0";
                device.Vars["B"] = "1";
                device.PendingOutput = "{{ESTOP TRIGGERED}}\r\n";

                Assert.True(controller.GetPosition().WasSuccess);
                Assert.True(move.IsCompleted);
                Assert.False(move.Result);
                Assert.Equal(EstopStatus.EstopTriggered, controller.EstopStatus);
                Assert.False(controller.CanMove);

                // Release restores IN8 and prints the release marker. Two polls then leave the
                // status at NeedsAllClear, not AllClear.
                device.Vars["IN8"] = "1";
                device.PendingOutput = "{{ESTOP RELEASED}}\r\n";
                controller.GetPosition();
                controller.GetPosition();
                Assert.Equal(EstopStatus.NeedsAllClear, controller.EstopStatus);

                // Only the explicit clear followed by a check reaches AllClear, completing the
                // three status changes.
                controller.ClearEmergencyStop();
                controller.CheckEmergencyStop();
                Assert.Equal(new[] { EstopStatus.EstopTriggered, EstopStatus.NeedsAllClear, EstopStatus.AllClear }, estopChanges);
            }
            finally
            {
                controller.CheckForAlarm();
            }
        }

        [Fact]
        public void AnAlarmIsReportedWithItsReasonAndEndsTheMove()
        {
            var (controller, device) = Initialized();
            var alarms = new List<AlarmEventArgs>();
            controller.AlarmStatusChanged += (s, e) => alarms.Add(e);
            device.CompleteMoves = false;
            var move = controller.GuaranteedMove(new FakeMotorState(controller), 2.5m, MovementSpeed.FromPercentage(50, 0.315m));

            // Code 6E is reported as the current-threshold alarm. It fails the move and also
            // clears the found-home state.
            device.Vars["ALM"] = "6E";
            controller.CheckForAlarm();

            Assert.True(move.IsCompleted);
            Assert.False(move.Result);
            Assert.True(controller.AlarmStatus);
            Assert.Equal(AlarmReason.ExceededCurrentSafetyThreshold, alarms.Single().Reason);
            Assert.False(controller.IsHomeFound);

            // Code 00 means no alarm, which clears the alarm status.
            device.Vars["ALM"] = "00";
            controller.CheckForAlarm();
            Assert.False(controller.AlarmStatus);

            // A code the program doesn't know is reported as Unknown, apart from the tension alarm.
            device.Vars["ALM"] = "99";
            controller.CheckForAlarm();
            Assert.Equal(AlarmReason.Unknown, alarms.Last().Reason);
            Assert.NotEqual(AlarmReason.ExceededTensionSafetyThreshold, alarms.Last().Reason);
            device.Vars["ALM"] = "00";
            controller.CheckForAlarm();
        }

        [Fact]
        public void HomeFindingReportsSuccessOrTheControllersError()
        {
            // With M at 0 before initialization, the controller starts with no home found.
            var (controller, device) = Initialized(d => d.Vars["M"] = "0");
            try
            {
                Assert.False(controller.IsHomeFound);
                bool? found = null;
                controller.FindHome(new FakeMotorState(controller), ok => found = ok);
                // Polls at most five times, waiting for the callback to report a result.
                for (var i = 0; i < 5 && found == null; i++) controller.GetPosition();

                Assert.True(found);
                Assert.True(controller.IsHomeFound);
                Assert.Contains("N = 1", device.Commands);

                device.Vars["M"] = "0";
                // Resets M, then makes the fake fail the next home finding, so the callback must
                // report false.
                device.HomeFindingFails = true;
                controller.CheckHomeFinding();
                found = null;
                controller.FindHome(new FakeMotorState(controller), ok => found = ok);
                for (var i = 0; i < 5 && found == null; i++) controller.GetPosition();

                Assert.False(found);
            }
            finally
            {
                controller.CheckForAlarm();
            }
        }
    }
}
