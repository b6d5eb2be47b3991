/*
 * Implements the inroad protocol, whose one adjustable parameter is a green zone percentage drawn
 * on the force graph. The base constructor calls InitAdjustments before BuildGraphParts, so the
 * default of 40 is in place before the green zone binds to ParameterValue. Before a set starts,
 * OnPreviousSetChanged copies the parameter and graph time windows from the previous set. After
 * OnSetStarted, only the goal intensity text follows that set. The helper value shows elapsed set
 * time and is refreshed on selection and on each graphed point.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Prism.Mvvm;
using static System.Windows.Media.Colors;
using ProtocolType = Galroza.Data.Domain.ProtocolType;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
	public class InroadProtocol : ProtocolBase, IProtocol, System.IDisposable, INotifyPropertyChanged, IAdjustProtocolParameter
	{
		/// <summary>
		/// Used at start-up and whenever the previous set was not an inroad set.
		/// </summary>
		private const int DefaultGreenZone = 40;
		private const int MaxGreenZone = 95;
		private const int MinGreenZone = 0;

		public InroadProtocol(IExerciseViewModel viewModel, bool motorControllerEnabled) : base(viewModel, motorControllerEnabled)
		{
		}

		/// <summary>
		/// Parses value as a signed step and accepts it only if the result stays within 0 to 95.
		/// For example, 90 with "5" gives 95 and is accepted. 95 with "5" gives 100 and 0 with "-5"
		/// gives -5, so both are rejected, as is non-numeric text.
		/// </summary>
		public bool CanAdjustParameter(string value)
		{
			return int.TryParse(value, out var amount) && ParameterValue + amount <= MaxGreenZone && (ParameterValue + amount) >= 0;
		}

		/// <summary>
		/// Applies the parsed step without a range check, because only CanAdjustParameter checks
		/// the range. The ParameterValue setter raises the change the green zone binding listens
		/// to.
		/// </summary>
		public void AdjustParameter(string value)
		{
			if (int.TryParse(value, out var amount))
				ParameterValue += amount;
		}

		protected sealed override void BuildGraphParts()
		{
			var defaultParts = base.BuildDefaultParts();

			var greenZone = new GreenZone
			{
				BorderBrush = new SolidColorBrush(ForestGreen),
				Background = new SolidColorBrush(Green)
				{
					Opacity = 0.5
				},
			};
			// Max follows the view model's GraphMax and InroadPercentage follows ParameterValue.
			// ParameterValue raises PropertyChanged on every assignment, so the zone moves as the
			// parameter is adjusted.
			var greenZoneBindings = new Dictionary<string, BindingBase>
			{
				["Max"] = new Binding
				{
					Source = ViewModel,
					Path = new PropertyPath("GraphMax")
				},
				["InroadPercentage"] = new Binding
				{
					Source = this,
					Path = new PropertyPath("ParameterValue")
				},
			};
			greenZone.ApplyBindings(greenZoneBindings);

			// The green zone is listed ahead of the ghost car and regular force traces.
			ForceGraphParts = new ObservableCollection<GraphPartBase>
			{
				greenZone,
				defaultParts[DefaultProtocolPart.GhostCarForce],
				defaultParts[DefaultProtocolPart.RegularForce],
			};

			// Appends to the collection just assigned, so it must come after ForceGraphParts is
			// set; it adds nothing without the motor controller.
			AddMotorControlledForceParts(defaultParts);

			OutputGraphParts = new ObservableCollection<GraphPartBase>
			{
				defaultParts[DefaultProtocolPart.GhostCarOutput],
				defaultParts[DefaultProtocolPart.RegularOutput],
			};
		}

		protected sealed override void InitAdjustments()
		{
			ShowLargeAdjustment = false;
			SmallAdjustment = 5;
			LargeAdjustment = 25;

			ParameterValue = DefaultGreenZone;
		}

		public override string FormatParameter(int parameter)
		{
			return $"{parameter}%";
		}

		/// <summary>
		/// Identical to FormatParameter, e.g. 40 gives "40%".
		/// </summary>
		protected override string ComputeParameter(int parameterValue)
		{
			return FormatParameter(parameterValue);
		}

		/// <summary>
		/// Before the set starts, the parameter comes from the set, and both graph windows take its
		/// elapsed time. The goal string is updated in every case.
		/// </summary>
		public void OnPreviousSetChanged(ExerciseSet set)
		{
			if (!IsStarted)
			{
				UpdateParameterFromSet(set);
				// A null set falls back to one minute, and the value is passed through ClampMin
				// with a one-minute floor for both graph windows.
				var elapsedTime = set?.ElapsedTime ?? System.TimeSpan.FromMinutes(1);

				ViewModel.GraphParams.TimeSpan = elapsedTime.ClampMin(System.TimeSpan.FromMinutes(1));
				ViewModel.GraphParams.PeaksValleysLargeTimeSpan = elapsedTime.ClampMin(System.TimeSpan.FromMinutes(1));
			}

			// Runs even after the set has started; a null set shows ValueNotAvailable ("----").
			GoalValueString = set?.Intensity.ToString("F0") ?? ValueNotAvailable;
		}

		public bool IsSetBetter()
		{
			// A tie with the previous intensity counts as better.
			return ViewModel.SetValues.Intensity >= ViewModel.SetValues.PreviousIntensity;
		}

		public ProtocolType Type => ProtocolType.Inroad;

		public void OnSelected()
		{
			ViewModel.SetValues.CompareOutput = false;
			ViewModel.SetValues.CompareTime = false;
			ComputedHelperValueVisible = false;
			ComputedHelperValueBackgroundColor = Transparent;
			ComputedHelperValueForegroundColor = GalrozaColors.GalrozaBlackColor;
			ComputedHelperValueLabel = "Time";
			UpdateComputedHelperValue();

			ComputedParameterLabel = "Inroad %";
		}

		public override void OnSetStarted()
		{
			// The base sets IsStarted first, after which OnPreviousSetChanged no longer touches
			// the parameter or graph windows. Both windows are then reset to one minute.
			base.OnSetStarted();

			ViewModel.GraphParams.TimeSpan = System.TimeSpan.FromMinutes(1);
			ViewModel.GraphParams.PeaksValleysLargeTimeSpan = System.TimeSpan.FromMinutes(1);
		}

		public void OnPointGraphed(TimeSpanDataPoint point, IEnumerable<TimeSpanDataPoint> collectionAddedTo)
		{
			UpdateComputedHelperValue();
		}

		private void UpdateComputedHelperValue()
		{
			// Formats elapsed time as minutes and seconds, e.g. 75 seconds gives "1:15".
			ComputedHelperValue = ViewModel.SetValues.ElapsedTime.ToString("m\\:ss");
		}

		protected override int DetermineParameterValue(ExerciseSet set)
		{
			// Only a previous inroad set supplies its stored parameter; any other set, or null,
			// gets the default 40.
			if (set != null && set.Protocol == ProtocolType.Inroad)
				return set.ProtocolParameter;

			return DefaultGreenZone;
		}

		public System.TimeSpan CalculatePostWorkoutTimeSpan()
		{
			return ViewModel.SetValues.ElapsedTime;
		}

		public void OnSave(ExerciseSet exerciseSet)
		{
		}
	}
}
