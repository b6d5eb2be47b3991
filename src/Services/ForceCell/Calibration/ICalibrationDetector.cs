/*
 * Observable, disposable flag telling whether calibration has been detected.
 */
using System;
using System.ComponentModel;

namespace Galroza.Services.ForceCell.Calibration
{
	public interface ICalibrationDetector : INotifyPropertyChanged, IDisposable
	{
		bool IsCalibrated { get; }
	}
}
