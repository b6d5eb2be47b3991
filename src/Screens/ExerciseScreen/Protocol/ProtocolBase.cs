/*
 * Shared base for exercise protocols. It builds the display table of rows that mirror the exercise
 * view model, holds the adjustable integer parameter and the computed parameter and helper texts,
 * and owns the force and output graph part collections. The constructor fixes the order: default
 * values and the row brush first, then the table rows, then the subclass's InitAdjustments and
 * BuildGraphParts, then one refresh of every row. Subclass overrides therefore run before the
 * subclass's own constructor body. IsStarted is set by OnSetStarted and cleared by OnCancel, and
 * Dispose releases rows and graph parts.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Galroza.Controls;
using Galroza.Data.Domain;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Util.Wpf.Extensions;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
	public abstract class ProtocolBase : BindableBase
	{
		private readonly bool _showTimeDifferences;
		/// <summary>
		/// Starting value until a subclass's InitAdjustments assigns its own.
		/// </summary>
		private int _parameterValue = 40;
		private string _goalValueString;
		private bool _computedParameterVisible;
		private string _computedHelperValue;
		private bool _computedHelperValueVisible;
		private System.Windows.Media.Color _computedHelperValueBackgroundColor;
		private System.Windows.Media.Color _computedHelperValueForegroundColor;
		private Brush _computedParameterBrush;
		private string _computedParameterLabel;
		private string _computedHelperValueLabel;
		/// <summary>
		/// Assigned in InitDefaultValues, which must run before any row is built because each row
		/// captures this brush when it is constructed.
		/// </summary>
		protected Brush DefaultDisplayTableRowForegroundBrush;

		public ObservableCollection<DisplayTableRow> DisplayTable { get; } = new ObservableCollection<DisplayTableRow>();
		public bool ShowLargeAdjustment { get; protected set; }

		public int LargeAdjustment { get; protected set; }
		public int SmallAdjustment { get; protected set; }

		/// <summary>
		/// Used as a property path by the placeholder rows, which therefore always show this text.
		/// </summary>
		public string ValueNotAvailable { get; } = "----";

		protected abstract void BuildGraphParts();

		protected abstract void InitAdjustments();

		public abstract string FormatParameter(int parameterValue);
		protected abstract string ComputeParameter(int parameterValue);
		protected abstract int DetermineParameterValue(ExerciseSet set);

		protected ProtocolBase(IExerciseViewModel viewModel, bool motorControllerEnabled, bool showTimeDifferences = false)
		{
			_showTimeDifferences = showTimeDifferences;
			// ViewModel and MotorControllerEnabled must be assigned before BuildDisplayTable,
			// which reads both to choose and wire the rows.
			ViewModel = viewModel;
			MotorControllerEnabled = motorControllerEnabled;
			InitDefaultValues();
			BuildDisplayTable();
			InitSpecializedParts();
			RefreshTableValues();
		}

		/// <summary>
		/// Always adds eight rows in the same order: time, speed, eccentric and concentric inroad,
		/// output, intensity, eccentric and concentric max. Without the motor controller, the two
		/// inroad slots and the concentric max slot become placeholder rows, and the eccentric max
		/// slot holds the single Max row.
		/// </summary>
		private void BuildDisplayTable()
		{
			DisplayTable.Add(BuildTimeRow());
			DisplayTable.Add(BuildSpeedRow());

			if (MotorControllerEnabled)
			{
				DisplayTable.Add(BuildEccentricInroadRow());
				DisplayTable.Add(BuildConcentricInroadRow());
			}
			else
			{
				DisplayTable.Add(BuildLegacyPropertyRow("Inroad (E)", "ValueNotAvailable"));
				DisplayTable.Add(BuildLegacyPropertyRow("Inroad (C)", "ValueNotAvailable"));
			}

			DisplayTable.Add(BuildOutputRow());
			DisplayTable.Add(BuildIntensityRow());

			if (MotorControllerEnabled)
			{
				DisplayTable.Add(BuildEccentricMaxRow());
				DisplayTable.Add(BuildConcentricMaxRow());
			}
			else
			{
				DisplayTable.Add(BuildLegacyMaxRow());
				DisplayTable.Add(BuildLegacyPropertyRow("Max (C)", "ValueNotAvailable"));
			}
		}

		/// <summary>
		/// The object initializer assigns the paths after the row has subscribed, and each path
		/// setter builds its getter. "F0" rounds values to whole numbers.
		/// </summary>
		private DisplayTableRow BuildEccentricMaxRow() => new DisplayTableRow(ViewModel.SetValues, "Max (E)", "EccentricMax", true, DisplayRowValueType.Double, DefaultDisplayTableRowForegroundBrush, permanentlyWinnable: true)
		{
			PreviousPropertyPath = "PreviousEccentricMax",
			FormatString = "F0",
			DisplayBrushPath = "EccentricMaxBrush"
		};

		private DisplayTableRow BuildConcentricMaxRow() => new DisplayTableRow(ViewModel.SetValues, "Max (C)", "ConcentricMax", true, DisplayRowValueType.Double, DefaultDisplayTableRowForegroundBrush, permanentlyWinnable: true)
		{
			PreviousPropertyPath = "PreviousConcentricMax",
			FormatString = "F0",
			DisplayBrushPath = "ConcentricMaxBrush"
		};

		/// <summary>
		/// Inroad rows listen to their own view models and read DisplayedMax as text, so their
		/// numeric value stays 0. They set no previous path or brush path.
		/// </summary>
		private DisplayTableRow BuildConcentricInroadRow() => new DisplayTableRow(ViewModel.ConcentricInroadViewModel, "Inroad (C)", "DisplayedMax", false, DisplayRowValueType.String, DefaultDisplayTableRowForegroundBrush);

		private DisplayTableRow BuildEccentricInroadRow() => new DisplayTableRow(ViewModel.EccentricInroadViewModel, "Inroad (E)", "DisplayedMax", false, DisplayRowValueType.String, DefaultDisplayTableRowForegroundBrush);

		protected DisplayTableRow BuildIntensityRow() => new DisplayTableRow(ViewModel.SetValues, "Intensity", "Intensity", true, DisplayRowValueType.Double, DefaultDisplayTableRowForegroundBrush)
		{
			PreviousPropertyPath = "PreviousIntensity",
			FormatString = "F0",
			DisplayBrushPath = "IntensityBrush"
		};

		protected DisplayTableRow BuildOutputRow() => new DisplayTableRow(ViewModel.SetValues, "Output", "Output", true, DisplayRowValueType.Double, DefaultDisplayTableRowForegroundBrush, permanentlyWinnable: true)
		{
			PreviousPropertyPath = "PreviousOutput",
			FormatString = "F0",
			DisplayBrushPath = "OutputBrush"
		};

		private DisplayTableRow BuildSpeedRow() => new DisplayTableRow(ViewModel.SetValues, "Speed", "DisplayedSpeed", false, DisplayRowValueType.String, DefaultDisplayTableRowForegroundBrush);

		protected DisplayTableRow BuildLegacyMaxRow() => new DisplayTableRow(ViewModel.SetValues, "Max", "Max", true, DisplayRowValueType.Double, DefaultDisplayTableRowForegroundBrush, permanentlyWinnable: true)
		{
			PreviousPropertyPath = "PreviousMax",
			FormatString = "F0",
			DisplayBrushPath = "MaxBrush"
		};

		/// <summary>
		/// With time differences shown, 75.25 seconds formats as "1:15.25", otherwise as "1:15". As
		/// a TimeSpan row, its numeric values are total seconds.
		/// </summary>
		protected DisplayTableRow BuildTimeRow() => new DisplayTableRow(ViewModel.SetValues, "Time", "ElapsedTime", _showTimeDifferences, DisplayRowValueType.TimeSpan, DefaultDisplayTableRowForegroundBrush)
		{
			PreviousPropertyPath = "PreviousTime",
			FormatString = _showTimeDifferences ? @"m\:ss\.ff" : @"m\:ss",
			DisplayBrushPath = "TimeBrush",
			InvertedColors = true
		};

		private void InitSpecializedParts()
		{
			// Runs before BuildGraphParts, so parts that bind to ParameterValue start with the
			// subclass's default.
			InitAdjustments();
			BuildGraphParts();
		}

		private bool MotorControllerEnabled { get; }

		public virtual void OnSetStarted()
		{
			// Stays true until OnCancel clears it.
			IsStarted = true;
		}

		public virtual void OnCancel()
		{
			IsStarted = false;
		}

		protected bool IsStarted { get; private set; }

		protected Dictionary<DefaultProtocolPart, GraphPartBase> BuildDefaultParts()
		{
			return DefaultProtocolParts.Build(ViewModel, MotorControllerEnabled, this);
		}

		private void InitDefaultValues()
		{
			ComputedParameterVisible = true;
			ComputedParameterBrush = new SolidColorBrush(Colors.Black);
			DefaultDisplayTableRowForegroundBrush = GalrozaColors.GalrozaWhite;
		}

		protected internal IExerciseViewModel ViewModel { get; }

		/// <summary>
		/// The setter raises notifications on every assignment, even when the value is unchanged.
		/// It also notifies FormattedParameter and ComputedParameter, which have no backing fields
		/// and are recomputed through the abstract methods on each read.
		/// </summary>
		public int ParameterValue
		{
			get => _parameterValue;
			set
			{
				_parameterValue = value;
				ParameterValueSet();
			}
		}

		private void ParameterValueSet()
		{
			RaisePropertyChanged(nameof(ParameterValue));
			RaisePropertyChanged(nameof(FormattedParameter));
			RaisePropertyChanged(nameof(ComputedParameter));
		}

		public string FormattedParameter => FormatParameter(ParameterValue);

		/// <summary>
		/// ForceGraphParts and OutputGraphParts must already be assigned by BuildGraphParts.
		/// Disposing the rows detaches them from their sources.
		/// </summary>
		public virtual void Dispose()
		{
			foreach (var row in DisplayTable)
			{
				row.Dispose();
			}

			foreach (var graphPart in ForceGraphParts)
			{
				graphPart.Dispose();
			}

			foreach (var graphPart in OutputGraphParts)
			{
				graphPart.Dispose();
			}

			ForceGraphParts.Clear();
			OutputGraphParts.Clear();
		}

		/// <summary>
		/// Needed because rows only react to later PropertyChanged events. Without this pass they
		/// would show empty text and zero values until the first change.
		/// </summary>
		private void RefreshTableValues()
		{
			foreach (var row in DisplayTable)
				row.RefreshValues();
		}

		public string GoalValueString
		{
			get => _goalValueString;
			protected set => SetProperty(ref _goalValueString, value);
		}

		public string ComputedParameter => ComputeParameter(ParameterValue);

		public bool ComputedParameterVisible
		{
			get => _computedParameterVisible;
			protected set => SetProperty(ref _computedParameterVisible, value);
		}

		public Brush ComputedParameterBrush
		{
			get => _computedParameterBrush;
			protected set => SetProperty(ref _computedParameterBrush, value);
		}

		public string ComputedParameterLabel
		{
			get => _computedParameterLabel;
			protected set => SetProperty(ref _computedParameterLabel, value);
		}

		public string ComputedHelperValueLabel
		{
			get => _computedHelperValueLabel;
			protected set => SetProperty(ref _computedHelperValueLabel, value);
		}

		public string ComputedHelperValue
		{
			get => _computedHelperValue;
			protected internal set => SetProperty(ref _computedHelperValue, value);
		}

		public bool ComputedHelperValueVisible
		{
			get => _computedHelperValueVisible;
			protected set => SetProperty(ref _computedHelperValueVisible, value);
		}

		public System.Windows.Media.Color ComputedHelperValueBackgroundColor
		{
			get => _computedHelperValueBackgroundColor;
			protected internal set => SetProperty(ref _computedHelperValueBackgroundColor, value);
		}

		public System.Windows.Media.Color ComputedHelperValueForegroundColor
		{
			get => _computedHelperValueForegroundColor;
			protected internal set => SetProperty(ref _computedHelperValueForegroundColor, value);
		}

		public ObservableCollection<GraphPartBase> ForceGraphParts { get; protected set; }
		public ObservableCollection<GraphPartBase> OutputGraphParts { get; protected set; }

		/// <summary>
		/// Picks the initial width from initiallyLarge and binds ValueToGraph to bindingPath on
		/// bindingSource. It then registers both widths with PictureInPictureContainer as Width
		/// adjustments flagged BindableBit.BitTwo. Example: initiallyLarge false, largeWidth 4 and
		/// smallWidth 2 give a line that starts 2 wide.
		/// </summary>
		protected static VerticalLine BuildVerticalLine(bool initiallyLarge, Brush lineBackground, object bindingSource, string bindingPath, double largeWidth, double smallWidth)
		{
			var width = initiallyLarge ? largeWidth : smallWidth;
			var vLine = new VerticalLine
			{
				Width = width,
				Background = lineBackground,
			};

			var bindings = new Dictionary<string, BindingBase>
			{
				["ValueToGraph"] = new Binding
				{
					Source = bindingSource,
					Path = new PropertyPath(bindingPath)
				}
			};

			vLine.ApplyBindings(bindings);
			PictureInPictureContainer.SetLargeAdjustments(vLine, new AdjustablePropertyCollection
			{
				new PipAdjustableProperty
				{
					PropertyName = nameof(FrameworkElement.Width),
					DoubleValue = largeWidth,
					BindableBit = BindableBit.BitTwo
				}
			});
			PictureInPictureContainer.SetSmallAdjustments(vLine, new AdjustablePropertyCollection
			{
				new PipAdjustableProperty
				{
					PropertyName = nameof(FrameworkElement.Width),
					DoubleValue = smallWidth,
					BindableBit = BindableBit.BitTwo
				}
			});
			return vLine;
		}

		/// <summary>
		/// Works like BuildVerticalLine, with Height in place of Width.
		/// </summary>
		protected static HorizontalLine BuildHorizontalLine(bool initiallyLarge, Brush lineBackground, object bindingSource, string bindingPath, double largeHeight, double smallHeight)
		{
			var height = initiallyLarge ? largeHeight : smallHeight;
			var hLine = new HorizontalLine()
			{
				Height = height,
				Background = lineBackground
			};

			var bindings = new Dictionary<string, BindingBase>
			{
				["ValueToGraph"] = new Binding
				{
					Source = bindingSource,
					Path = new PropertyPath(bindingPath)
				}
			};

			hLine.ApplyBindings(bindings);

			PictureInPictureContainer.SetLargeAdjustments(hLine, new AdjustablePropertyCollection
			{
				new PipAdjustableProperty
				{
					PropertyName = nameof(FrameworkElement.Height),
					DoubleValue = largeHeight,
					BindableBit = BindableBit.BitTwo
				}
			});
			PictureInPictureContainer.SetSmallAdjustments(hLine, new AdjustablePropertyCollection
			{
				new PipAdjustableProperty
				{
					PropertyName = nameof(FrameworkElement.Height),
					DoubleValue = smallHeight,
					BindableBit = BindableBit.BitTwo
				}
			});
			return hLine;
		}

		public void UpdateParameterFromSet(ExerciseSet set)
		{
			// A null set leaves the current parameter unchanged.
			if (set != null)
			{
				ParameterValue = DetermineParameterValue(set);
			}
		}

		/// <summary>
		/// The row listens to the protocol itself, and propertyPath is looked up by name on the
		/// protocol's runtime type.
		/// </summary>
		protected DisplayTableRow BuildLegacyPropertyRow(string label, string propertyPath)
		{
			return new DisplayTableRow(this, label, propertyPath, false, DisplayRowValueType.String, DefaultDisplayTableRowForegroundBrush);
		}

		/// <summary>
		/// Appends to the existing ForceGraphParts, so a subclass must assign that collection
		/// first; without the motor controller nothing is added.
		/// </summary>
		protected void AddMotorControlledForceParts(Dictionary<DefaultProtocolPart, GraphPartBase> baseParts)
		{
			if (MotorControllerEnabled)
			{
				ForceGraphParts.Add(baseParts[DefaultProtocolPart.ConcentricInroad]);
				ForceGraphParts.Add(baseParts[DefaultProtocolPart.EccentricInroad]);
				ForceGraphParts.Add(baseParts[DefaultProtocolPart.ConcentricHighlights]);
				ForceGraphParts.Add(baseParts[DefaultProtocolPart.EccentricHighlights]);
			}
		}
	}
}
