/*
 * A lookless WPF control that exposes a looping rep sequence setup table to its template through
 * dependency properties. These properties are the data values, a comparison view model, seven
 * commands, the per-side time strings, the concentric flags and an arbitrary protocol table
 * object. The control gets its default style by its own type key. It treats its DataContext as a
 * LoopingRepSequenceSetupViewModel and asks it to re-query command enablement on load, on
 * visibility change and on template application. If the DataContext is any other type, those calls
 * do nothing.
 */
namespace Galroza.Screens.ExerciseScreen.MovementMode.Automatic
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using Galroza.Data.Domain;
	
	public class LoopingRepSequenceSetupTable : Control
	{
		/// <summary>
		/// The handlers read DataContext when the event fires, not here, so a DataContext assigned
		/// after construction is still picked up. The null-conditional makes a missing or
		/// differently typed DataContext a no-op.
		/// </summary>
		public LoopingRepSequenceSetupTable()
		{
			// IsVisibleChanged fires on both show and hide, so switching back to a tab
			// re-evaluates every adjust command's CanExecute.
			IsVisibleChanged += (s, e) => (DataContext as LoopingRepSequenceSetupViewModel)?.UpdateAllCommands();
			Loaded += (s, e) => (DataContext as LoopingRepSequenceSetupViewModel)?.UpdateAllCommands();
		}
		
		/// <summary>
		/// Defaults to false, so a template that gates editing on this flag stays read-only until a
		/// binding sets it.
		/// </summary>
		public bool Editable
		{
			get => (bool) GetValue(EditableProperty);
			set => SetValue(EditableProperty, value);
		}

		/// <summary>
		/// Registered without a change callback, so assigning this does not touch the view model;
		/// only the template's bindings react.
		/// </summary>
		public LoopingRepSequenceData Values
		{
			get => (LoopingRepSequenceData) GetValue(ValuesProperty);
			set => SetValue(ValuesProperty, value);
		}

		/// <summary>
		/// Casting a null value to the reference type yields null, so the getter returns null when
		/// nothing is bound.
		/// </summary>
		public LoopingRepSequenceSetupViewModel? ComparisonViewModel
		{
			get => (LoopingRepSequenceSetupViewModel) GetValue(ComparisonViewModelProperty);
			set => SetValue(ComparisonViewModelProperty, value);
		}

		/// <summary>
		/// The control never executes these commands itself; they only pass through to whatever the
		/// template binds them to, and they default to null.
		/// </summary>
		public ICommand? AdjustStartSpeedCommand
		{
			get => (ICommand) GetValue(AdjustStartSpeedCommandProperty);
			set => SetValue(AdjustStartSpeedCommandProperty, value);
		}

		public ICommand? AdjustEndSpeedCommand
		{
			get => (ICommand) GetValue(AdjustEndSpeedCommandProperty);
			set => SetValue(AdjustEndSpeedCommandProperty, value);
		}

		public ICommand? AdjustStartPauseCommand
		{
			get => (ICommand) GetValue(AdjustStartPauseCommandProperty);
			set => SetValue(AdjustStartPauseCommandProperty, value);
		}

		public ICommand? AdjustEndPauseCommand
		{
			get => (ICommand) GetValue(AdjustEndPauseCommandProperty);
			set => SetValue(AdjustEndPauseCommandProperty, value);
		}

		public ICommand? AdjustPreExerciseTimerCommand
		{
			get => (ICommand) GetValue(AdjustPreExerciseTimerCommandProperty);
			set => SetValue(AdjustPreExerciseTimerCommandProperty, value);
		}

		public ICommand? SwapCommand
		{
			get => (ICommand) GetValue(SwapCommandProperty);
			set => SetValue(SwapCommandProperty, value);
		}

		public ICommand? SetupPositionsCommand
		{
			get => (ICommand) GetValue(SetupPositionsCommandProperty);
			set => SetValue(SetupPositionsCommandProperty, value);
		}

		/// <summary>
		/// A value-type property needs a default of that type, so the metadata uses false rather
		/// than null.
		/// </summary>
		public static readonly DependencyProperty EditableProperty =
			DependencyProperty.Register(nameof(Editable), typeof(bool), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(false));

		public static readonly DependencyProperty ValuesProperty =
			DependencyProperty.Register(nameof(Values), typeof(LoopingRepSequenceData), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty ComparisonViewModelProperty =
			DependencyProperty.Register(nameof(ComparisonViewModel), typeof(LoopingRepSequenceSetupViewModel), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty AdjustStartSpeedCommandProperty =
			DependencyProperty.Register(nameof(AdjustStartSpeedCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty AdjustEndSpeedCommandProperty =
			DependencyProperty.Register(nameof(AdjustEndSpeedCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty AdjustStartPauseCommandProperty =
			DependencyProperty.Register(nameof(AdjustStartPauseCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty AdjustEndPauseCommandProperty =
			DependencyProperty.Register(nameof(AdjustEndPauseCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty AdjustPreExerciseTimerCommandProperty =
			DependencyProperty.Register(nameof(AdjustPreExerciseTimerCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty SwapCommandProperty =
			DependencyProperty.Register(nameof(SwapCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty SetupPositionsCommandProperty =
			DependencyProperty.Register(nameof(SetupPositionsCommand), typeof(ICommand), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		/// <summary>
		/// The default is null. The view model's matching properties return an empty string when a
		/// position is missing or the time cannot be computed.
		/// </summary>
		public string StartToEndTime
		{
			get => (string) GetValue(StartToEndTimeProperty);
			set => SetValue(StartToEndTimeProperty, value);
		}

		public string EndToStartTime
		{
			get => (string) GetValue(EndToStartTimeProperty);
			set => SetValue(EndToStartTimeProperty, value);
		}

		/// <summary>
		/// The two concentric flags default to false until bound.
		/// </summary>
		public bool PositiveIsConcentric
		{
			get => (bool) GetValue(PositiveIsConcentricProperty);
			set => SetValue(PositiveIsConcentricProperty, value);
		}

		public bool StartIsConcentric
		{
			get => (bool) GetValue(StartIsConcentricProperty);
			set => SetValue(StartIsConcentricProperty, value);
		}

		public bool EndIsConcentric
		{
			get => (bool) GetValue(EndIsConcentricProperty);
			set => SetValue(EndIsConcentricProperty, value);
		}

		public static readonly DependencyProperty StartToEndTimeProperty =
			DependencyProperty.Register(nameof(StartToEndTime), typeof(string), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty EndToStartTimeProperty =
			DependencyProperty.Register(nameof(EndToStartTime), typeof(string), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));

		public static readonly DependencyProperty PositiveIsConcentricProperty =
			DependencyProperty.Register(nameof(PositiveIsConcentric), typeof(bool), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(false));

		public static readonly DependencyProperty StartIsConcentricProperty =
			DependencyProperty.Register(nameof(StartIsConcentric), typeof(bool), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(false));

		public static readonly DependencyProperty EndIsConcentricProperty =
			DependencyProperty.Register(nameof(EndIsConcentric), typeof(bool), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(false));

		/// <summary>
		/// Typed as object so the template can host any content here.
		/// </summary>
		public object ProtocolSetupTable
		{
			get => GetValue(ProtocolSetupTableProperty);
			set => SetValue(ProtocolSetupTableProperty, value);
		}

		public static readonly DependencyProperty ProtocolSetupTableProperty =
			DependencyProperty.Register(nameof(ProtocolSetupTable), typeof(object), typeof(LoopingRepSequenceSetupTable), new PropertyMetadata(null));
		
		/// <summary>
		/// Overriding the default style key makes WPF look up a style keyed by this type; without
		/// it the control would fall back to Control's style and render no template.
		/// </summary>
		static LoopingRepSequenceSetupTable()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(LoopingRepSequenceSetupTable), new FrameworkPropertyMetadata(typeof(LoopingRepSequenceSetupTable)));
		}
		
		/// <summary>
		/// Calls base first so the template parts exist before the command states are refreshed.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// This call to `UpdateAllCommands` had to be added, because the buttons would flash to appear disabled when the screen was opened (since command binding sources aren't available on screen open), but switching tabs it would fix it.
			// While their appearance would load as disabled on their own, they could still be clicked before updating. Updating on the visible changed event of the parent control and the template application solve both problems, and opening from the home screen or resuming from the home screen.
			(DataContext as LoopingRepSequenceSetupViewModel)?.UpdateAllCommands();
		}
	}
}
