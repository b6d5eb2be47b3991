using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.GameController;
using Galroza.Services.GameController.Common;
using Xunit;

namespace Galroza.Tests.Hardware
{
    public class GameControllerTests
    {
        private static MockMotorController InitializedMock()
        {
            var mock = new MockMotorController();
            // The mock is initialized before any subscription drives it.
            mock.Initialize(0m, true, new Progress<(int, int)>());
            return mock;
        }

        [Fact]
        public async Task ButtonsBecomePressAndReleaseEventsThatChangeSpeedAndMoveTheMotor()
        {
            var controller = new TestController();
            var mock = InitializedMock();
            var continues = new List<ButtonType>();
            using (controller.ContinuePressed().Subscribe(e => continues.Add(e.EventArgs.Button)))
            using (controller.IncreaseSpeed(mock))
            using (controller.MoveToPointViaButton(mock, ButtonType.Up, 4m))
            {
                // The check task calls CheckState exactly once and reports true.
                Assert.True(await new ControllerWrapperCheckTask(controller).Run(CancellationToken.None));
                Assert.Equal(1, controller.Checks);

                controller.Set(ButtonType.GoForward, true);
                // A second press of GoForward without a release in between produces no second
                // ContinuePressed event.
                controller.Set(ButtonType.GoForward, true);
                controller.Set(ButtonType.IncreaseSpeed, true);

                Assert.Single(continues);
                // One IncreaseSpeed press is expected to leave the mock at 30%.
                Assert.Equal(30m, mock.Speed.Percentage);

                controller.Set(ButtonType.MoveMotorForward, true);
                Assert.True(mock.IsMoving);
                // The motor moves only while MoveMotorForward is held. Releasing stops it, and
                // pressing again starts it again.
                controller.Set(ButtonType.MoveMotorForward, false);
                Assert.False(mock.IsMoving);

                controller.Set(ButtonType.MoveMotorForward, true);
                Assert.True(mock.IsMoving);
            }
        }

        [Fact]
        public void RemoteStatusTellsWhetherTheRemoteIsNeededAndPluggedIn()
        {
            var controller = new TestController();
            var status = new ControllerStatusState(controller);

            controller.IsNeeded = true;
            // Needed but not plugged in reads as disconnected. Once plugged in, it reads as
            // connected with an empty sub-status.
            Assert.Equal("Remote is disconnected.", status.MainStatus);

            controller.Plug(true);
            Assert.Equal("Remote is connected.", status.MainStatus);
            Assert.Equal(string.Empty, status.SubStatus);
        }
    }
}
