/*
 * WPF control that lets the user pick a movement mode by name and reports the choice through the
 * bindable SelectionChangedCommand. A pick other than manual is forwarded at once. A manual pick
 * opens a confirmation question instead, and ConfirmManualModeCommand then either forwards
 * "Manual" or puts the combo box back to the bound SelectedMovementMode. Changes to MovementModes
 * are copied into ActualModes, and changes to SelectedMovementMode push its name into the combo
 * box. The control starts disabled, and SelectMovementCommand can run only while it is enabled.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Commands;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    /// <summary>
    /// Interaction logic for MovementModeSelector.xaml
    /// </summary>
    public partial class MovementModeSelector
    {
        private const string ManualModeLabel = ManualMode.ModeLabel;
        public MovementModeSelector()
        {
            InitializeComponent();
            // SelectMovementCommand's can-execute check reads IsEnabled, so picks are refused
            // until the host enables the control.
            IsEnabled = false;

            SelectMovementCommand = new DelegateCommand<string>(HandleMovementSelected, _ => IsEnabled);
            // DelegateCommand does not watch IsEnabled itself, so each enable or disable raises
            // CanExecuteChanged to refresh bound controls.
            IsEnabledChanged += (_, _) => (SelectMovementCommand as DelegateCommand<string>)?.RaiseCanExecuteChanged();

            ConfirmManualModeCommand = new DelegateCommand<bool?>(confirmed =>
            {
                // A null answer returns before the flag is cleared, so the question stays open and
                // the selection is untouched.
                if (!confirmed.HasValue) //users do this sometimes
                {
                    return;
                }

                if (confirmed.Value)
                {
                    SelectionChangedCommand?.Execute("Manual");
                }
                else
                {
                    // Declining reverts the combo box to the mode that is still bound, discarding
                    // the user's manual pick.
                    UpdateSelection();
                }

                // Cleared after either a yes or a no, never after a null answer.
                IsMovementModeQuestionOpen = false;
            });
        }

        /// <summary>
        /// Manual is not forwarded from here; it waits for the user's answer through
        /// ConfirmManualModeCommand.
        /// </summary>
        private void HandleMovementSelected(string mode)
        {
            if (mode == ManualModeLabel)
            {
                IsMovementModeQuestionOpen = true;
                return;
            }

            SelectionChangedCommand?.Execute(mode);
        }

        private void UpdateSelection()
        {
            // Writes only when the names differ, so a combo box that already matches is left
            // alone; a null mode sets the selection to null.
            if (SelectedMovementMode?.Name != (string)ComboBox.SelectedItem)
            {
                ComboBox.SelectedItem = SelectedMovementMode?.Name;
            }
        }

        public IMovementMode SelectedMovementMode
        {
            get => (IMovementMode)GetValue(SelectedMovementModeProperty);
            set => SetValue(SelectedMovementModeProperty, value);
        }

        /// <summary>
        /// A change to the bound mode from outside resyncs the combo box through UpdateSelection.
        /// </summary>
        public static readonly DependencyProperty SelectedMovementModeProperty = DependencyProperty.Register(
            nameof(SelectedMovementMode), typeof(IMovementMode), typeof(MovementModeSelector),
            new PropertyMetadata(null, (o, _args) =>
            {
                var selector = (MovementModeSelector)o;
                selector.UpdateSelection();
            }));

        private void OnModesChanged()
        {
            // A new collection is built on every change, and the ObservableCollection constructor
            // throws if MovementModes is set to null.
            ActualModes = new ObservableCollection<string>(MovementModes);
        }

        public IReadOnlyList<string> MovementModes
        {
            get => (IReadOnlyList<string>)GetValue(MovementModesProperty);
            set => SetValue(MovementModesProperty, value);
        }

        public static readonly DependencyProperty MovementModesProperty = DependencyProperty.Register(
            nameof(MovementModes), typeof(IReadOnlyList<string>), typeof(MovementModeSelector),
            new PropertyMetadata(default(IReadOnlyList<string>), (o, _args) => ((MovementModeSelector)o).OnModesChanged()));

        public ObservableCollection<string> ActualModes
        {
            get => (ObservableCollection<string>)GetValue(ActualModesProperty);
            set => SetValue(ActualModesProperty, value);
        }

        public static readonly DependencyProperty ActualModesProperty = DependencyProperty.Register(
            nameof(ActualModes), typeof(ObservableCollection<string>), typeof(MovementModeSelector), new PropertyMetadata(default(ObservableCollection<string>)));

        public ICommand SelectionChangedCommand
        {
            get => (ICommand)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
            nameof(SelectionChangedCommand), typeof(ICommand), typeof(MovementModeSelector), new PropertyMetadata(default(ICommand)));

        public ICommand SelectMovementCommand
        {
            get => (ICommand)GetValue(SelectMovementCommandProperty);
            set => SetValue(SelectMovementCommandProperty, value);
        }

        public static readonly DependencyProperty SelectMovementCommandProperty = DependencyProperty.Register(
            nameof(SelectMovementCommand), typeof(ICommand), typeof(MovementModeSelector),
            new PropertyMetadata(default(ICommand)));

        /// <summary>
        /// Set true by a manual pick and set false only by a yes or no answer.
        /// </summary>
        public bool IsMovementModeQuestionOpen
        {
            get => (bool)GetValue(IsMovementModeQuestionOpenProperty);
            set => SetValue(IsMovementModeQuestionOpenProperty, value);
        }

        public static readonly DependencyProperty IsMovementModeQuestionOpenProperty = DependencyProperty.Register(
            nameof(IsMovementModeQuestionOpen), typeof(bool), typeof(MovementModeSelector),
            new PropertyMetadata(default(bool)));

        public ICommand ConfirmManualModeCommand
        {
            get => (ICommand)GetValue(ConfirmManualModeCommandProperty);
            set => SetValue(ConfirmManualModeCommandProperty, value);
        }

        public static readonly DependencyProperty ConfirmManualModeCommandProperty = DependencyProperty.Register(
            nameof(ConfirmManualModeCommand), typeof(ICommand), typeof(MovementModeSelector),
            new PropertyMetadata(default(ICommand)));
    }
}
