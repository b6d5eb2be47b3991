/*
 * Keeps a protocol picker's item list and selection in step with two bound values, and reports
 * user picks through a command. Setting Protocols replaces the items and then restores a
 * selection. Setting SelectedProtocol reruns the same routine against the current list. A pick is
 * forwarded to SelectionChangedCommand only when it differs from SelectedProtocol, so the
 * routine's own selection of SelectedProtocol does not echo back as a command.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    /// <summary>
    /// Interaction logic for ProtocolSelectionBox.xaml
    /// </summary>
    public partial class ProtocolSelectionBox
    {
        /// <summary>
        /// The changed callback does not run for the default empty collection, so ItemsSource stays
        /// unset until a list is assigned.
        /// </summary>
        public static readonly DependencyProperty ProtocolsProperty = DependencyProperty.Register(
            nameof(Protocols),
            typeof(IReadOnlyList<ProtocolType>),
            typeof(ProtocolSelectionBox),
            new PropertyMetadata(
                new ObservableCollection<ProtocolType>(),
                (o, args) =>
                {
                    ((ProtocolSelectionBox) o).UpdateSourceAndSelection((IReadOnlyList<ProtocolType>) args.NewValue);
                }
            )
        );

        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
            nameof(SelectionChangedCommand),
            typeof(ICommand),
            typeof(ProtocolSelectionBox),
            new PropertyMetadata(null)
        );
        
        /// <summary>
        /// Any new value resynchronises the selection against the current Protocols list; None is
        /// the default.
        /// </summary>
        public static readonly DependencyProperty SelectedProtocolProperty = DependencyProperty.Register(
            nameof(SelectedProtocol),
            typeof(ProtocolType),
            typeof(ProtocolSelectionBox),
            new PropertyMetadata(
                ProtocolType.None,
                (o, args) =>
                {
                    ((ProtocolSelectionBox)o).UpdateSelection();
                }
            )
        );

        private void UpdateSourceAndSelection(IReadOnlyList<ProtocolType> newProtocols)
        {
            // Captured before ItemsSource changes, because replacing the items can clear the
            // current selection.
            var selectedItem = SelectedItem;

            if (newProtocols != ItemsSource)
            {
                ItemsSource = newProtocols;
            }

            if (newProtocols == null)
            {
                return;
            }

            // The bound SelectedProtocol wins, and the earlier selection is restored only when
            // SelectedProtocol is not in the list. Example: with list [Reps, Time],
            // SelectedProtocol None and Reps previously selected, Reps stays selected.
            if (newProtocols.Contains(SelectedProtocol))
            {
                SelectedItem = SelectedProtocol;
            }
            else if (selectedItem != null && newProtocols.Contains((ProtocolType) selectedItem))
            {
                SelectedItem = selectedItem;
            }
        }

        public IReadOnlyList<ProtocolType> Protocols
        {
            get => (IReadOnlyList<ProtocolType>) GetValue(ProtocolsProperty);
            set => SetValue(ProtocolsProperty, value);
        }

        public ICommand SelectionChangedCommand
        {
            get => (ICommand) GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        private void UpdateSelection()
        {
            UpdateSourceAndSelection(Protocols);
        }
        
        public ProtocolType SelectedProtocol
        {
            get => (ProtocolType) GetValue(SelectedProtocolProperty);
            set => SetValue(SelectedProtocolProperty, value);
        }

        public ProtocolSelectionBox()
        {
            InitializeComponent();
            // Comparing against SelectedProtocol stops the sync routine's own assignment of
            // SelectedProtocol from firing the command; a null or non-ProtocolType item is
            // ignored.
            SelectionChanged += (s, e) =>
            {
                if (SelectedItem is ProtocolType type && type != SelectedProtocol)
                {
                    SelectionChangedCommand?.Execute(type);
                }
            };
        }
    }
}
