/*
 * Defines a WPF control for the static trip planner whose appearance comes from a default style
 * keyed to its own type. It exposes dependency properties for editability, the current and
 * comparison StaticModeData, two commands and protocol table content. When it loads, its
 * visibility changes or its template is applied, it calls UpdateAllCommands if its DataContext is
 * a StaticSetupViewModel, so command states are refreshed at each of those points.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.SetPositions;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Static
{
    public class StaticTripPlanner : Control
    {
        /// <summary>
        /// This defaults to false, so the planner is read-only unless Editable is set.
        /// </summary>
        public static readonly DependencyProperty EditableProperty = DependencyProperty.Register(
            "Editable", typeof(bool), typeof(StaticTripPlanner), new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
            "Values", typeof(StaticModeData), typeof(StaticTripPlanner), new PropertyMetadata(default(StaticModeData)));

        public static readonly DependencyProperty ComparisonValuesProperty = DependencyProperty.Register(
            "ComparisonValues", typeof(StaticModeData), typeof(StaticTripPlanner), new PropertyMetadata(default(StaticModeData)));

        public static readonly DependencyProperty SetupPositionsCommandProperty = DependencyProperty.Register(
            "SetupPositionsCommand", typeof(ICommand), typeof(StaticTripPlanner), new PropertyMetadata(default(ICommand)));

        public static readonly DependencyProperty AdjustPreExerciseTimerCommandProperty = DependencyProperty.Register(
            "AdjustPreExerciseTimerCommand", typeof(ICommand), typeof(StaticTripPlanner), new PropertyMetadata(default(ICommand)));

        /// <summary>
        /// This registered name is written with nameof while the others are literals. Each name
        /// must match its wrapper property for bindings to resolve.
        /// </summary>
        public static readonly DependencyProperty ProtocolSetupTableProperty = DependencyProperty.Register(
            nameof(ProtocolSetupTable), typeof(object), typeof(StaticTripPlanner), new PropertyMetadata(default(object)));

        public StaticTripPlanner()
        {
            // This fires on both showing and hiding, so commands are refreshed either way.
            this.IsVisibleChanged += (s, e) =>
            {
                if (this.DataContext is StaticSetupViewModel viewModel)
                {
                    viewModel.UpdateAllCommands();
                }
            };

            this.Loaded += (s, e) =>
            {
                if (this.DataContext is StaticSetupViewModel viewModel)
                {
                    viewModel.UpdateAllCommands();
                }
            };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Commands are refreshed again once the template's parts exist.
            if (this.DataContext is StaticSetupViewModel viewModel)
            {
                viewModel.UpdateAllCommands();
            }
        }

        public bool Editable
        {
            // The wrappers only call GetValue and SetValue, because bindings and styles set the
            // value directly and skip any wrapper logic.
            get => (bool)this.GetValue(EditableProperty);
            set => this.SetValue(EditableProperty, value);
        }

        public StaticModeData Values
        {
            get => (StaticModeData)this.GetValue(ValuesProperty);
            set => this.SetValue(ValuesProperty, value);
        }

        public StaticModeData ComparisonValues
        {
            get => (StaticModeData)this.GetValue(ComparisonValuesProperty);
            set => this.SetValue(ComparisonValuesProperty, value);
        }

        public ICommand SetupPositionsCommand
        {
            get => (ICommand)this.GetValue(SetupPositionsCommandProperty);
            set => this.SetValue(SetupPositionsCommandProperty, value);
        }

        public ICommand AdjustPreExerciseTimerCommand
        {
            get => (ICommand)this.GetValue(AdjustPreExerciseTimerCommandProperty);
            set => this.SetValue(AdjustPreExerciseTimerCommandProperty, value);
        }

        public object ProtocolSetupTable
        {
            get => this.GetValue(ProtocolSetupTableProperty);
            set => this.SetValue(ProtocolSetupTableProperty, value);
        }

        static StaticTripPlanner()
        {
            // Overriding the style key makes the control use a style keyed to StaticTripPlanner
            // instead of the base Control style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(StaticTripPlanner), new FrameworkPropertyMetadata(typeof(StaticTripPlanner)));
        }
    }
}
