/*
 * Observable load cell readiness and calibration flags; access to the calibration detector comes
 * through the separate IHasCalibrationDetector interface.
 */
using Galroza.Services.ForceCell.Calibration;
using System.ComponentModel;

namespace Galroza.Services.ForceCell.LoadCell
{
	public interface ILoadCellState : IHasCalibrationDetector, INotifyPropertyChanged
	{
		bool IsReady { get; }

		bool IsCalibrated { get; }
	}

	public interface IHasCalibrationDetector
	{
		ICalibrationDetector CalibrationDetector { get; }
	}
}
