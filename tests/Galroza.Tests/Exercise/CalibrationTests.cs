/*
 * Drives the calibrators and CalibrationViewModel by setting speed and encoder position on
 * HandFedMetrics. The tests then check the calibrators' steps, readiness events and the tare
 * count. Steps only advance in sequence, so the checks depend on the order of the assignments.
 */
using System.Linq;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.Calibration;
using Galroza.Screens.ExerciseScreen.Calibration.Manual;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class CalibrationTests
    {
        [Fact]
        public void TheAlphaIsReadyToCalibrateAfterSpeedHomeAndBothPositions()
        {
            var metrics = new HandFedMetrics();
            var calibrator = new AlphaCalibrator(metrics);
            var ready = false;
            // ReadyToCalibrate reports IsReady, and the flag keeps the last value raised.
            calibrator.ReadyToCalibrate += (s, e) => ready = e.IsReady;

            // Speed 100, then positions 0.01 and 15.5, complete the first three of the four steps.
            // Position 9.8 then completes the last one.
            metrics.Speed = 100;
            metrics.EncoderPosition = 0.01;
            metrics.EncoderPosition = 15.5;
            Assert.False(ready);
            Assert.Equal(new[] { IconType.Done, IconType.Done, IconType.Done, IconType.Next }, calibrator.Steps.Select(s => s.IconType));

            metrics.EncoderPosition = 9.8;

            Assert.True(ready);
            Assert.All(calibrator.Steps, s => Assert.Equal(IconType.Done, s.IconType));
        }

        [Fact]
        public void AlphaStepsOnlyAdvanceInOrder()
        {
            var metrics = new HandFedMetrics();
            var calibrator = new AlphaCalibrator(metrics);

            // Position 16 before any accepted speed, then speed 80, complete nothing.
            metrics.EncoderPosition = 16;
            metrics.Speed = 80;
            Assert.All(calibrator.Steps, s => Assert.Equal(IconType.None, s.IconType));

            metrics.Speed = 100;
            // After speed 100 the second step is waiting, and position 16 does not complete it.
            metrics.EncoderPosition = 16;
            Assert.Equal(IconType.Next, calibrator.Steps[1].IconType);

            // After Dispose, new readings no longer move the calibrator's steps.
            calibrator.Dispose();
            metrics.EncoderPosition = 0;
            Assert.Equal(IconType.Next, calibrator.Steps[1].IconType);
        }

        [Fact]
        public void TheOmniIsReadyToCalibrateAtFullSpeedAndPosition35()
        {
            var metrics = new HandFedMetrics();
            var calibrator = new OmniCalibrator(metrics);
            var ready = false;
            calibrator.ReadyToCalibrate += (s, e) => ready = e.IsReady;

            metrics.EncoderPosition = 36;
            metrics.Speed = 100;
            Assert.False(ready);
            Assert.Equal(IconType.Next, calibrator.Steps[1].IconType);

            // Position 36 at full speed does not make the Omni ready, but 35.5 does.
            metrics.EncoderPosition = 35.5;

            Assert.True(ready);
        }

        [Fact]
        public void AMachineThatNeedsNoCalibrationTaresAtOnce()
        {
            var metrics = new HandFedMetrics();
            var viewModel = new CalibrationViewModel(metrics, MachineType.ResistedKneeFlexExt);

            Assert.IsType<NotRequiredCalibrator>(viewModel.Calibrator);
            Assert.True(viewModel.ReadyToCalibrate);
            // A machine that needs no calibration is ready at once, and one command run tares
            // once.
            viewModel.CalibrateCommand.Execute(null);

            Assert.Equal(1, metrics.TareCount);
        }

        [Fact]
        public void TheAlphaCannotBeTaredBeforeItsSteps()
        {
            var metrics = new HandFedMetrics();
            var viewModel = new CalibrationViewModel(metrics, MachineType.Alpha);

            // With no readings yet, the Alpha's calibrate command cannot run.
            Assert.False(viewModel.CalibrateCommand.CanExecute(null));
        }
    }
}
