/*
 * A view model for an automatic looping rep sequence that wraps one LoopingRepSequenceData and
 * turns button presses into bounded edits of its speeds, pauses and pre-exercise timer. Speeds are
 * adjusted by changing a side's travel time through SpeedCalculations, then converted back into a
 * MovementSpeed. Each command has a tester that predicts whether the step stays in range, and
 * setters re-raise CanExecuteChanged after writing. When positions move, each side's speed is
 * rescaled so its travel time is kept. Data PropertyChanged events are translated into change
 * notifications for the derived time strings and concentric flags. Dispose removes the two data
 * event handlers.
 */
namespace Galroza.Screens.ExerciseScreen.MovementMode.Automatic
{
	using System;
	using global::Prism.Mvvm;
	using global::Prism.Commands;
	using Galroza.Data.Domain;
	using System.Globalization;
	using Galroza.Model;
	using Galroza.Screens.ExerciseScreen.Internal;
	using Galroza.Screens.ExerciseScreen.MovementMode.Static;
	using Galroza.Services.ForceCell.Model;
	using Galroza.Util.Extensions;
	using static System.Math;
	
	public class LoopingRepSequenceSetupViewModel : BindableBase, IDisposable, ITripPlannerViewModel<LoopingRepSequenceData>
	{
		private LoopingRepSequenceData _values;
		private bool _positiveIsConcentric;
		/// <summary>
		/// Upper bound on a side's travel time, in the units CalculateTimeForSpeed returns; the
		/// speed tester refuses to slow a side down once its time is past this.
		/// </summary>
		private static readonly decimal MaxTimePerSide = 60m;
		
		/// <summary>
		/// Values is assigned through its setter first, so equal positions are cleared before any
		/// handler is attached. The command lambdas read the command properties only when they run,
		/// so they can refer to commands assigned later in this constructor.
		/// </summary>
		public LoopingRepSequenceSetupViewModel(LoopingRepSequenceData values, Action setupPositionsAction, bool positiveIsConcentric)
		{
			Values = values;
			Values.PropertyChanged += ValuesOnPropertyChanged;
			Values.PositionsUpdated    += UpdateSpeedsToMatchTravelTimes;
			PositiveIsConcentric = positiveIsConcentric;

			SetupPositionsCommand = new DelegateCommand(setupPositionsAction);

			// Swapping sides can change what the pause testers read, so both pause commands are
			// re-queried afterwards.
			SwapCommand = new DelegateCommand(() =>
			                                  {
			                                  	Values.SwapSides();
			                                  	AdjustStartPauseCommand.RaiseCanExecuteChanged();
			                                  	AdjustEndPauseCommand.RaiseCanExecuteChanged();
			                                  });

			// A speed change re-queries both speed commands, not only the one used, since both
			// testers depend on the shared data.
			AdjustStartSpeedCommand = new DelegateCommand<string?>(MakeSpeedAdjustmentSetter(() => Values.StartToEndSpeed,
			                                                                                v =>
			                                                                                {
			                                                                                	Values.StartToEndSpeed = v;
			                                                                                	AdjustStartSpeedCommand.RaiseCanExecuteChanged();
			                                                                                	AdjustEndSpeedCommand.RaiseCanExecuteChanged();
			                                                                                }),
			                                       MakeSpeedAdjustmentTester(() => Values.StartToEndSpeed));
			AdjustEndSpeedCommand   = new DelegateCommand<string?>(MakeSpeedAdjustmentSetter(() => Values.EndToStartSpeed,
			                                                                                 v =>
			                                                                                 {
			                                                                                 	Values.EndToStartSpeed = v;
			                                                                                 	AdjustStartSpeedCommand.RaiseCanExecuteChanged();
			                                                                                 	AdjustEndSpeedCommand.RaiseCanExecuteChanged();
			                                                                                 }),
			                                       MakeSpeedAdjustmentTester(() => Values.EndToStartSpeed));

			// The start-pause command reads and writes PauseAfterEndPosition, while the end-pause
			// command uses PauseAfterStartPosition; both are limited to 0 through 60 inclusive.
			var startPauseCanExecute = MakePauseTester(() => Values.PauseAfterEndPosition, 0, 60);
			var startPauseSetter     = MakePauseSetter(() => Values.PauseAfterEndPosition,
			                                           v =>
			                                           {
			                                           	Values.PauseAfterEndPosition = v;
			                                           	AdjustStartPauseCommand.RaiseCanExecuteChanged();
			                                           });
			AdjustStartPauseCommand = new DelegateCommand<string>(startPauseSetter, startPauseCanExecute);

			var endPauseCanExecute = MakePauseTester(() => Values.PauseAfterStartPosition, 0, 60);
			var endPauseSetter     = MakePauseSetter(() => Values.PauseAfterStartPosition,
			                                         v =>
			                                         {
			                                         	Values.PauseAfterStartPosition = v;
			                                         	AdjustEndPauseCommand.RaiseCanExecuteChanged();
			                                         });
			AdjustEndPauseCommand = new DelegateCommand<string>(endPauseSetter, endPauseCanExecute);
			
			// Pre-exercise timer is bounded 5 through 60 by the shared helper.
			var preExerciseCanExecute = ViewModelHelpers.MakeBoundedIntTester(() => Values.PreExerciseTimer, 5, 60);
			var preExerciseSetter     = ViewModelHelpers.MakeBoundedIntSetter(() => Values.PreExerciseTimer,
			                                                                  v =>
			                                                                  {
			                                                                  	Values.PreExerciseTimer = v;
			                                                                  	AdjustPreExerciseTimerCommand.RaiseCanExecuteChanged();
			                                                                  });
			AdjustPreExerciseTimerCommand = new DelegateCommand<string>(preExerciseSetter, preExerciseCanExecute);

			// Runs last, after every command exists, so the speed writes it makes can safely
			// trigger notifications.
			RoundOutInitialSpeeds();
		}

		/// <summary>
		/// Missing old positions mean the positions are being set for the first time, so speeds are
		/// only rounded. Missing new positions leave speeds untouched. Otherwise each side keeps
		/// its travel time: if a side took 4 s over the old distance, its new speed is whatever
		/// covers the new distance in 4 s.
		/// </summary>
		private void UpdateSpeedsToMatchTravelTimes(object? sender, PositionsUpdatedEventArgs e)
		{
			if (!e.OldStartPosition.HasValue || !e.OldEndPosition.HasValue)
			{
				RoundOutInitialSpeeds();
				return;
			}
			if (!e.NewStartPosition.HasValue || !e.NewEndPosition.HasValue) return;
			
			var oldDistance = Abs(e.OldStartPosition.Value - e.OldEndPosition.Value);
			var newDistance = Abs(e.NewStartPosition.Value - e.NewEndPosition.Value);
			UpdateSpeedToMatchTravelTime(oldDistance, newDistance, () => Values.StartToEndSpeed, v => Values.StartToEndSpeed = v);
			UpdateSpeedToMatchTravelTime(oldDistance, newDistance, () => Values.EndToStartSpeed, v => Values.EndToStartSpeed = v);
		}

		/// <summary>
		/// The new speed is set directly when it is below the maximum. Otherwise it is clamped to
		/// 100% and rounded out, because the old time is no longer reachable. A null necessary
		/// speed or an unparsable time leaves the speed unchanged.
		/// </summary>
		private void UpdateSpeedToMatchTravelTime(decimal oldDistance, decimal newDistance, Func<MovementSpeed> speedGetter, Action<MovementSpeed> speedSetter)
		{
			var (parsable, elapsedTime) = SpeedCalculations.CalculateTimeForSpeed(oldDistance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, speedGetter().InchesPerSecond);
			if (!parsable) return;
			var newSpeed = SpeedCalculations.CalculateNecessarySpeed(newDistance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, elapsedTime);
			if (newSpeed == null) return;
			if (newSpeed.Value < speedGetter().MaxInchesPerSecond)
			{
				speedSetter(MovementSpeed.FromInchesPerSecond(newSpeed.Value, speedGetter().MaxInchesPerSecond));
			}
			else
			{
				speedSetter(MovementSpeed.FromPercentage(100, speedGetter().MaxInchesPerSecond));
				RoundOutSpeed(newDistance, speedGetter, speedSetter);
			}
		}

		/// <summary>
		/// Mutates and returns the same instance it was given. The null checks keep two unset
		/// positions from counting as equal.
		/// </summary>
		private LoopingRepSequenceData FixValuesIfNeeded(LoopingRepSequenceData value)
		{
			// If there is no difference between the two positions, there's no meaningful automatic configuration. Just clear the positions as soon as they're equal.
			if (value.StartPosition != null && value.EndPosition != null && value.StartPosition == value.EndPosition) value.UpdatePositions(null, null);
			return value;
		}
		
		/// <summary>
		/// Only the sign of the parameter matters: positive steps up, anything else steps down.
		/// There is no bounds check here; the paired tester gates the range.
		/// </summary>
		private Action<string?> MakePauseSetter(Func<decimal> valueGetter, Action<decimal> valueSetter)
		{
			return param =>
			       {

				       var increaseMode = decimal.Parse(param!);
				       var currentValue = valueGetter();
				       var delta = GetPauseAmount(currentValue, increaseMode);
				       
				       valueSetter(currentValue + delta);
			       };
		}

		/// <summary>
		/// Rejects a null or empty parameter. It also rejects lowering a value that is already
		/// negative; otherwise the stepped value must land inside the inclusive range.
		/// </summary>
		private Func<string?, bool> MakePauseTester(Func<decimal> valueGetter, decimal lowEnd, decimal highEnd)
		{
			return param =>
			       {
				       if (string.IsNullOrEmpty(param)) return false;
				       var increaseMode = decimal.Parse(param!);
				       var currentValue = valueGetter();
				       var delta = GetPauseAmount(currentValue, increaseMode);
				       if (currentValue < 0 && delta < 0)
				       {
					       return false;
				       }
				       return currentValue + delta >= lowEnd && currentValue + delta <= highEnd;
			       };
		}
		
		/// <summary>
		/// The step size depends on the current value, so pauses move on a 0.25 grid below 1, a 0.5
		/// grid up to 5 and whole numbers above. Going up from 0 gives 0.25, 0.5, 0.75, 1, 1.5 … 5,
		/// 6. Going down from 6 gives 5, 4.5 … 1, 0.75, because the down thresholds use &gt; where
		/// the up ones use &lt;, which keeps both directions on the same grid.
		/// </summary>
		private static decimal GetPauseAmount(decimal currentValue, decimal parsedAmount)
		{
			if (parsedAmount > 0)
			{
				if (currentValue < 1) return .25m;
				if (currentValue < 5) return .5m;
				return 1;
			}
			if (currentValue > 5) return -1;
			if (currentValue > 1) return -.5m;
			return -.25m;
		}

		public DelegateCommand<string?> AdjustEndSpeedCommand   { get; }
		public DelegateCommand<string?> AdjustStartSpeedCommand { get; }

		/// <summary>
		/// Position changes alter the distance, which both speed testers depend on, and the
		/// concentric flags derive from positions. The null-conditional covers events raised before
		/// the commands are created.
		/// </summary>
		private void ValuesOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(LoopingRepSequenceData.StartPosition) || args.PropertyName == nameof(LoopingRepSequenceData.EndPosition))
			{
				AdjustStartSpeedCommand?.RaiseCanExecuteChanged();
				AdjustEndSpeedCommand?.RaiseCanExecuteChanged();
				
				// Forcefully update the two concentric properties since it won't be caught by other conditions
				RaisePropertyChanged(nameof(StartIsConcentric));
				RaisePropertyChanged(nameof(EndIsConcentric));
			}

			// Maps each input to the time strings computed from it: shared motion settings affect
			// both sides, and each speed affects only its own side.
			switch (args.PropertyName)
			{
				case nameof(LoopingRepSequenceData.StartingSpeed):
				case nameof(LoopingRepSequenceData.AccelerationTime):
				case nameof(LoopingRepSequenceData.DecelerationTime):
					RaisePropertyChanged(nameof(StartToEndTime));
					RaisePropertyChanged(nameof(EndToStartTime));
					break;
				case nameof(LoopingRepSequenceData.StartToEndSpeed):
					RaisePropertyChanged(nameof(StartToEndTime));
					break;
				case nameof(LoopingRepSequenceData.EndToStartSpeed):
					RaisePropertyChanged(nameof(EndToStartTime));
					break;
			}
		}

		/// <summary>
		/// Needs both positions. A side's speed is replaced only while it is still at 100% and
		/// flagged accurate, using the speed MovementModeUtils computes for this distance with 7.
		/// Both sides are then rounded out.
		/// </summary>
		private void RoundOutInitialSpeeds()
		{
			if (!Values.StartPosition.HasValue || !Values.EndPosition.HasValue) return;
			var distance = CalculateDistance();
			var oneInchPerSecondSpeed = MovementModeUtils.CalculateSpeedToMove(distance, 7m, Values.StartToEndSpeed.MaxInchesPerSecond);
			// In this initial state, if we only have the default 100% value, some accuracy is off and we can calculate a more accurate percentage instead.
			// We don't do this in other cases, because the initial point is where we know the least about the direction of their future inputs, and where it's most erratic.
			if (Values.StartToEndSpeed.Percentage == 100 && Values.StartToEndSpeed.IsAccurate) Values.StartToEndSpeed = oneInchPerSecondSpeed;
			if (Values.EndToStartSpeed.Percentage == 100 && Values.EndToStartSpeed.IsAccurate) Values.EndToStartSpeed = oneInchPerSecondSpeed;
			RoundOutSpeed(distance, () => Values.StartToEndSpeed, v => Values.StartToEndSpeed = v);
			RoundOutSpeed(distance, () => Values.EndToStartSpeed, v => Values.EndToStartSpeed = v);
		}

		/// <summary>
		/// When the time at the current speed is a partial amount, the speed is reset to the one
		/// that covers the distance in the rounded-up time, so the shown time lands on the rounded
		/// value. Rounding the time up means the new speed is no faster than before.
		/// </summary>
		private void RoundOutSpeed(decimal distance, Func<MovementSpeed> speedGetter, Action<MovementSpeed> speedSetter)
		{
			// In the event the speed is behaving in an inaccurate manner, we "round out" the value
			var (parsable, elapsedTime) = SpeedCalculations.CalculateTimeForSpeed(distance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, speedGetter().InchesPerSecond);
			if (!parsable) return;
			if (!elapsedTime.IsPartialAmount()) return;
			var roundedUp = elapsedTime.RoundUp();
			var optimalSpeed = SpeedCalculations.CalculateNecessarySpeed(distance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, roundedUp);
			speedSetter(MovementSpeed.FromInchesPerSecond(optimalSpeed!.Value, speedGetter().MaxInchesPerSecond));
		}

		public DelegateCommand<string?> AdjustPreExerciseTimerCommand { get; }
		public DelegateCommand<string?> AdjustEndPauseCommand         { get; }
		public DelegateCommand<string?> AdjustStartPauseCommand       { get; }

		public DelegateCommand SwapCommand          { get; }
		public DelegateCommand SetupPositionsCommand { get; }

		/// <summary>
		/// The Equals check stops a re-assignment from re-raising notifications. The concentric
		/// flags are raised too because they are computed from Values.
		/// </summary>
		public LoopingRepSequenceData Values
		{
			get => _values;
			set
			{
				if (Equals(_values, value)) return;
				_values = FixValuesIfNeeded(value);
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(StartIsConcentric));
				RaisePropertyChanged(nameof(EndIsConcentric));
			}
		}

		/// <summary>
		/// The parameter is a change in seconds, so a negative value means less time and therefore
		/// a faster speed. Zero distance clears the positions as a side effect and disables the
		/// command. Otherwise the step is allowed when a speed exists for the desired time and is
		/// within the maximum, and the side is not already past MaxTimePerSide. Speeding up is
		/// always allowed, so at 61 s a step of -1 passes while +1 does not.
		/// </summary>
		private Func<string?, bool> MakeSpeedAdjustmentTester(Func<MovementSpeed> valueGetter)
		{
			return param =>
			       {
				       if (string.IsNullOrEmpty(param)) return false;
				       var increaseMode = decimal.Parse(param!, CultureInfo.InvariantCulture);
				       if (!Values.StartPosition.HasValue || !Values.EndPosition.HasValue) return false;
				       var distance = CalculateDistance();
				       if (distance == 0)
				       {
					       FixValuesIfNeeded(Values);
					       return false;
				       }
				       var speed = valueGetter();
				       var (parsable, elapsedTime) = SpeedCalculations.CalculateTimeForSpeed(distance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, speed.InchesPerSecond);
				       if (!parsable) return false;
				       var desiredTime   = elapsedTime + increaseMode;
				       var increasingSpeed = increaseMode < 0m;
				       var result        = SpeedCalculations.CalculateNecessarySpeed(distance, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, desiredTime);
				       return result != null && result <= speed.MaxInchesPerSecond && (elapsedTime <= MaxTimePerSide || increasingSpeed);
			       };
		}

		/// <summary>
		/// CalculateNextSpeed picks the speed from the distance, the step and the time cap. The
		/// current maximum inches per second is carried over unchanged. CalculateDistance is only
		/// reached once the tester has confirmed both positions exist.
		/// </summary>
		private Action<string?> MakeSpeedAdjustmentSetter(Func<MovementSpeed> valueGetter, Action<MovementSpeed> valueSetter)
		{
			return param =>
			       {
				       var increaseMode   = decimal.Parse(param!, CultureInfo.InvariantCulture);
				       var speed          = valueGetter();
				       var maxInchesPSec  = speed.MaxInchesPerSecond;
				       var desiredSpeed = SpeedCalculations.CalculateNextSpeed(CalculateDistance(), increaseMode, speed, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed.InchesPerSecond, MaxTimePerSide);
				       valueSetter(MovementSpeed.FromInchesPerSecond(desiredSpeed, maxInchesPSec));
			       };
		}

		/// <summary>
		/// Each side passes its positions in travel order together with its own speed.
		/// </summary>
		public string StartToEndTime => CalculateSecondsPerSide(Values.StartToEndSpeed, Values.StartPosition, Values.EndPosition, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed);
		public string EndToStartTime => CalculateSecondsPerSide(Values.EndToStartSpeed, Values.EndPosition, Values.StartPosition, Values.AccelerationTime, Values.DecelerationTime, Values.StartingSpeed);

		/// <summary>
		/// Returns an empty string when a position is missing or the time cannot be computed. Max
		/// is appended on a new line when finishing 0.1 s sooner would need no valid speed or one
		/// above the maximum, meaning the side cannot get faster. The format keeps at most two
		/// decimals, so 3.456 s shows as 3.46 secs.
		/// </summary>
		private static string CalculateSecondsPerSide(MovementSpeed speed, decimal? startPosition, decimal? endPosition, decimal accelerationTime, decimal decelerationTime, MovementSpeed startingSpeed)
		{
			if (!startPosition.HasValue || !endPosition.HasValue) return "";
			var distance = SpeedCalculations.CalculateDistance(startPosition.Value, endPosition.Value);
			var (parsable, elapsedTime) = SpeedCalculations.CalculateTimeForSpeed(distance, accelerationTime, decelerationTime, startingSpeed.InchesPerSecond, speed.InchesPerSecond);
			if (!parsable) return "";
			var optimalSpeed = SpeedCalculations.CalculateNecessarySpeed(distance, accelerationTime, decelerationTime, startingSpeed.InchesPerSecond, elapsedTime - .1m);
			var exceedText   = optimalSpeed is null || optimalSpeed > speed.MaxInchesPerSecond ? "\nMax" : "";
			return $"{elapsedTime:#.##} secs{exceedText}";
		}

		/// <summary>
		/// Dereferences both positions without checking, so callers check HasValue first or run
		/// only behind a tester that does.
		/// </summary>
		private decimal CalculateDistance() => SpeedCalculations.CalculateDistance(Values.StartPosition!.Value, Values.EndPosition!.Value);

		/// <summary>
		/// Must be called to detach the handlers, since the data's events otherwise keep this view
		/// model reachable.
		/// </summary>
		public void Dispose()
		{
			Values.PropertyChanged -= ValuesOnPropertyChanged;
			Values.PositionsUpdated -= UpdateSpeedsToMatchTravelTimes;
		}

		/// <summary>
		/// Called by the table control on load, on visibility change and on template application.
		/// Swap and setup positions have no CanExecute, so they are left out.
		/// </summary>
		public void UpdateAllCommands()
		{
			AdjustStartSpeedCommand.RaiseCanExecuteChanged();
			AdjustEndSpeedCommand.RaiseCanExecuteChanged();
			AdjustStartPauseCommand.RaiseCanExecuteChanged();
			AdjustEndPauseCommand.RaiseCanExecuteChanged();
			AdjustPreExerciseTimerCommand.RaiseCanExecuteChanged();
		}
		
		public bool PositiveIsConcentric
		{
			get => _positiveIsConcentric;
			// The callback runs only when the value actually changes, and refreshes the two flags
			// derived from it.
			set => SetProperty(ref _positiveIsConcentric, value, () =>
			                                                      {
				                                                      RaisePropertyChanged(nameof(StartIsConcentric));
				                                                      RaisePropertyChanged(nameof(EndIsConcentric));
			                                                      });
		}
		public bool StartIsConcentric => Values.StartIsConcentric(PositiveIsConcentric);
		/// <summary>
		/// Always the opposite of StartIsConcentric, so the two sides can never report the same
		/// direction.
		/// </summary>
		public bool EndIsConcentric => !Values.StartIsConcentric(PositiveIsConcentric);
	}
}
