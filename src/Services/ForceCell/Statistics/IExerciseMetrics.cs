using Galroza.Data.GraphTypes;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Orchestrator;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galroza.Services.ForceCell.Statistics
{
	/// <summary>
	/// Bindable exercise statistics, fed by OnGotForce and timer ticks, and controlled by start,
	/// stop, reset and tare.
	/// </summary>
	public interface IExerciseMetrics : INotifyPropertyChanged
	{
		bool Active { get; }
		double Intensity { get; }
		double ElapsedSeconds { get; }

		double Force { get; }

		/// <summary>
		/// This is the raw force since start or last tare.
		/// </summary>
		int RawForce { get; }

		/// <summary>
		/// This is the raw force since start or last tare minus the tare value.
		/// </summary>
		int TaredForce { get; }
		double Max { get; }
		TimeSpan LatestTimeSpan { get; }

		double RawOutput { get; }

		double ReadingsPerSecond { get; }

		double EncoderPosition { get; }

		int Speed { get; }

		/// <summary>
		/// HasSpeed and HasEncoderPosition tell whether Speed and EncoderPosition carry real
		/// values.
		/// </summary>
		bool HasSpeed { get; }

		bool HasEncoderPosition { get; }

		void ResetStatistics();

		void StartAccumulating();
		void StopAccumulating();

		/// <summary>
		/// Sets the tare value that TaredForce subtracts from RawForce.
		/// </summary>
		void Tare();

		void HandleTimerTick();

		ForceCellReadResult CurrentReading { get; }

		string DiagnosticMessage { get; }

		void OnGotForce(ForceCellReadResult readResult);

		ObservableCollection<GraphModeDataPoint> GraphModeData { get; }
		ObservableCollection<TimeSpanDataPoint> TimeSpanData { get; }

		/// <summary>
		/// Write-only settings that fix the sign and direction convention.
		/// </summary>
		bool PositiveIsConcentric { set; }
		Direction DefaultDirection { set; }
	}
}
