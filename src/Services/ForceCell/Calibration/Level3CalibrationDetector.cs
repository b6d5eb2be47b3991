/*
 * Watches force readings and marks the device uncalibrated once readings stay at or above 6000 for
 * more than half a second. Only Force changes count, and only while an encoder position exists and
 * no exercise is active. Each counted reading either clears the timer and marks the device
 * calibrated, or starts the timer and clears IsCalibrated once 0.5 s have passed. IsCalibrated
 * starts true, raises PropertyChanged only on a real change, and Dispose ends the subscription.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using Galroza.Config;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Services.ForceCell.Calibration
{
	/// <remarks>
	/// This disabled class is what we intend to re-enable after we've had some good luck with clinics not forgetting about calibration.
	/// Currently, the <see cref="GlobalStateCalibrationDetector">global calibration detector</see> should be used instead.
	/// </remarks>
	public class Level3CalibrationDetector : ICalibrationDetector
	{
		/// <inheritdoc/>
		public event PropertyChangedEventHandler PropertyChanged;

		private readonly MachineOptions _options;

		private bool _isCalibrated;

		private IExerciseMetrics ExerciseMetrics { get; }

		public Level3CalibrationDetector(IExerciseMetrics exerciseMetrics, MachineOptions options)
		{
			_options = options;
			ExerciseMetrics = exerciseMetrics;
			// Set before the subscription exists; the backing field starts false, so this marks
			// the device calibrated from the outset.
			IsCalibrated = true;
			_compatibleForceReadings = Observable.FromEventPattern<PropertyChangedEventArgs>(ExerciseMetrics, "PropertyChanged").Where(
				p => p.EventArgs.PropertyName == nameof(ExerciseMetrics.Force)
					 && ExerciseMetrics.HasEncoderPosition
					 && !ExerciseMetrics.Active);

			SubscribeForUncalibratedEvents();
		}

		private readonly IObservable<System.Reactive.EventPattern<PropertyChangedEventArgs>> _compatibleForceReadings;

		private DateTime? _firstUncalibratedTime;

		private IDisposable _uncalibratedSub;

		private void SubscribeForUncalibratedEvents()
		{
			_uncalibratedSub = _compatibleForceReadings.Subscribe(
				p =>
				{
					HandleReading();
				}
			);
		}

		private void HandleReading()
		{
			if (ReadingIsCalibrated())
			{
				_firstUncalibratedTime = null;
				IsCalibrated = true;
				return;
			}

			if (_firstUncalibratedTime == null)
			{
				_firstUncalibratedTime = DateTime.Now;
			}

			// Elapsed time is checked only when a reading arrives; for example, a bad reading at 0
			// s starts the timer, one at 0.4 s leaves the state alone, and one at 0.6 s clears
			// IsCalibrated.
			if ((DateTime.Now - _firstUncalibratedTime.Value).TotalSeconds > 0.5)
			{
				if (IsCalibrated)
				{
					IsCalibrated = false;
				}
			}
		}

		private bool ReadingIsCalibrated()
		{
			// A reading passes if force is under 6000, if calibration is turned off in options, or
			// if no speed is present.
			return ExerciseMetrics.Force < 6000 || _options.DisableCalibration || !ExerciseMetrics.HasSpeed;
		}

		/// <inheritdoc/>
		public bool IsCalibrated
		{
			get => _isCalibrated;
			private set
			{
				if (_isCalibrated == value)
				{
					return;
				}

				_isCalibrated = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCalibrated)));
			}
		}

		/// <inheritdoc/>
		public void Dispose()
		{
			_uncalibratedSub?.Dispose();
		}

	}
}
