using System.ComponentModel;
using Galroza.Services.FilePaths;

namespace Galroza.Services.ForceCell.Calibration
{
	/// <summary>
	/// This class holds a public variable that is used to determine whether a device is calibrated.
	///
	/// The real <see cref="Level3CalibrationDetector">calibration detector</see> is currently disabled
	/// because I fear that too many people are failing to meet its calibration requirements.  So,
	/// most of our clinics are now using this class to determine calibration.
	/// </summary>
	public class GlobalStateCalibrationDetector : ICalibrationDetector
	{
		/// <inheritdoc/>
		public event PropertyChangedEventHandler PropertyChanged;
		/// <inheritdoc/>
		public void Dispose()
		{
				// no timers to dispose
		}

		/// <summary>
		/// This is public so that the test galroza application can simulate different conditions.
		/// 
		/// Should NOT be used in production.  Use the <see cref="Level3CalibrationDetector">real calibration detector</see>
		/// </summary>
		public bool IsCalibrated
		{
			get => _isCalibrated;
			// Writable from outside, unlike the level 3 detector, whose setter is private.
			set
			{
				_isCalibrated = value;
				// Raised on every assignment, even when the value does not change, so listeners
				// may see repeated notifications with the same value.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCalibrated)));
			}
		}

		/// <summary>
		/// Always starts out as true for debug builds so that we can be lazy in dev and not have to care about the real value.
		/// 
		/// Defaults to false for release builds so that we always require the <see cref="Level3CalibrationDetector">real calibration detector</see> check in production
		/// </summary>
		private bool _isCalibrated = Capabilities.IsDebugBuild;
	}
}
