/*
 * Presents a stored ExerciseSet through the same metrics interface used for live readings. Values
 * are read from the set, while live-only members return fixed zero, false or empty values and the
 * control methods do nothing. TimeSpanData is derived from the set's DetailedData and is rebuilt
 * whenever PositiveIsConcentric or DefaultDirection is assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Util;

namespace Galroza.Services.ForceCell.PastData {
	public class PastDataExerciseMetrics : BindableBase, IExerciseMetrics, INotifyPropertyChanged {
		readonly ExerciseSet _exerciseSet;

		public PastDataExerciseMetrics (ExerciseSet exerciseSet) {
			_exerciseSet = exerciseSet;
			// Assigning through the property already builds TimeSpanData, here with
			// DefaultDirection still at its default value; the next line rebuilds it with the
			// set's own direction.
			PositiveIsConcentric = exerciseSet.ExerciseConfiguration.PositiveIsConcentric;
			DefaultDirection = exerciseSet.BuildDefaultDirection ();
			MakeTimeSpanData ();
			// These notifications let bound views pick up the values taken from the stored set.
			NotifyPropertyChanged (nameof (Active));
			NotifyPropertyChanged (nameof (Intensity));
			NotifyPropertyChanged (nameof (ElapsedSeconds));
			NotifyPropertyChanged (nameof (Force));
			NotifyPropertyChanged (nameof (GraphModeData));
			NotifyPropertyChanged (nameof (Max));
			NotifyPropertyChanged (nameof (StartTime));
			NotifyPropertyChanged (nameof (RawOutput));
		}

		public bool Active => false;

		public double Intensity => _exerciseSet.Intensity;

		public double ElapsedSeconds => _exerciseSet.ElapsedSeconds;

		public double Force => 0;

		public int RawForce { get; }
		public int TaredForce { get; }

		public ObservableCollection<GraphModeDataPoint> GraphModeData => _exerciseSet.DetailedData;

		public ObservableCollection<TimeSpanDataPoint> TimeSpanData { get; private set; }

		public double Max => _exerciseSet.MaxLoad;

		/// <summary>
		/// First() throws when DetailedData is empty.
		/// </summary>
		DateTime StartTime => GraphModeData.First ().Time;

		/// <summary>
		/// Last() throws when TimeSpanData is empty.
		/// </summary>
		public TimeSpan LatestTimeSpan => TimeSpanData.Last ().Time;

		/// <summary>
		/// Scales the stored output by ten, so an Output of 4.2 reads as 42.
		/// </summary>
		public double RawOutput => _exerciseSet.Output * 10;

		public double ReadingsPerSecond => 0;

		public double EncoderPosition => 0;

		public int Speed => 0;
		public bool HasSpeed => false;

	    /// <summary>
	    /// False when TimeSpanData is null or no point has a positive encoder value.
	    /// </summary>
	    public bool HasEncoderPosition => TimeSpanData?.Any(p => p.EncoderValue > 0) == true;

		public void ResetStatistics () { }

		public void StartAccumulating () { }

		public void StopAccumulating () { }

		public void Tare () { }

		public void HandleTimerTick () { }

		public ForceCellReadResult CurrentReading => default (ForceCellReadResult);

		public string DiagnosticMessage => "";

		public void OnGotForce (ForceCellReadResult readResult) { }

		bool _positiveIsConcentric;
		public bool PositiveIsConcentric {
			get { return _positiveIsConcentric; }
			set {
				_positiveIsConcentric = value;
				MakeTimeSpanData ();
			}
		}

		/// <summary>
		/// The collection is replaced rather than edited, so the notification is what makes
		/// bindings re-read it.
		/// </summary>
		void MakeTimeSpanData () {
			TimeSpanData = GraphModeData.MakeTimeSpanData (PositiveIsConcentric, DefaultDirection);
			NotifyPropertyChanged (nameof (TimeSpanData));
		}

		Direction _defaultDirection;
		public Direction DefaultDirection {
			private get { return _defaultDirection; }
			set {
				_defaultDirection = value;
				MakeTimeSpanData ();
			}
		}
	}
}
