/*
 * Wraps a machine-specific ICalibrator for the manual calibration screen and exposes a
 * CalibrateCommand that tares the force cell. The calibrator's ReadyToCalibrate events set the
 * ReadyToCalibrate property and refresh the command's CanExecute. Dispose detaches from the
 * calibrator and disposes it, which also releases the calibrator's force-cell subscription.
 */
using System;
using System.Windows.Input;
using Galroza.Model;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Util;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    public class CalibrationViewModel : BindableBase, ICalibrationViewModel
    {
        private ICalibrator _calibrator;
        private bool _readyToCalibrate;

        public CalibrationViewModel(IExerciseMetrics forceCell, MachineType machineType)
        {
            ForceCell = forceCell;
            // ForceCell must already be set here, because the factory passes it to the
            // calibrators.
            Calibrator = CalibratorFactory(machineType);
            Calibrator.ReadyToCalibrate += CalibratorOnReadyToCalibrate;
            CalibrateCommand = new DelegateCommand(() => { ForceCell.Tare(); }, () => ReadyToCalibrate);
        }

        public ICalibrator Calibrator
        {
            get => _calibrator;
            private set
            {
                _calibrator = value;
                NotifyPropertyChanged(nameof(Calibrator));
            }
        }

        private void CalibratorOnReadyToCalibrate(object sender, CalibrationReadyEventArgs args)
        {
            ReadyToCalibrate = args.IsReady;
            // The CanExecute refresh is queued through RunOnDispatcherAsync instead of being
            // raised inline. The as-cast yields null for a command that is not a DelegateCommand,
            // and the refresh is then skipped.
            new Action(() => (CalibrateCommand as DelegateCommand)?.RaiseCanExecuteChanged()).RunOnDispatcherAsync(false);
        }

        private IExerciseMetrics ForceCell { get; }

        private ICalibrator CalibratorFactory(MachineType machineType)
        {
            switch (machineType)
            {
                case MachineType.Alpha:
                    return new AlphaCalibrator(ForceCell);
                case MachineType.Omni:
                    return new OmniCalibrator(ForceCell);
                default:
                    // NotRequiredCalibrator never raises ReadyToCalibrate, so readiness is set
                    // here and the command is enabled from the start.
                    ReadyToCalibrate = true;
                    return new NotRequiredCalibrator();
            }
        }

        public bool ReadyToCalibrate
        {
            get => _readyToCalibrate;
            private set
            {
                _readyToCalibrate = value;
                NotifyPropertyChanged(nameof(ReadyToCalibrate));
            }
        }

        public ICommand CalibrateCommand { get; }

        public void Dispose()
        {
            Calibrator.ReadyToCalibrate -= CalibratorOnReadyToCalibrate;
            Calibrator.Dispose();
        }
    }
}
