/*
 * Provides a templated control whose properties carry a protocol, its allowed types, an edit flag
 * and the commands for adjusting the parameter and choosing a protocol, for use by its default
 * style's template. The static constructor points the default style key at this type, so the theme
 * style written for it applies. When the control loads, it walks its descendants and asks every
 * Button whose command is a Prism delegate command to re-query CanExecute, so buttons created by
 * the template show the current enabled state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Data.Domain;
using Galroza.Util.Wpf.VisualTreeLinq;
using Prism.Commands;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public class ProtocolSetupTable : Control
    {
        public static readonly DependencyProperty EditableProperty = DependencyProperty.Register(
            nameof(Editable),
            typeof(bool),
            typeof(ProtocolSetupTable),
            new PropertyMetadata(false)
        );

        public static readonly DependencyProperty ProtocolProperty = DependencyProperty.Register(
            nameof(Protocol),
            typeof(IProtocol),
            typeof(ProtocolSetupTable),
            new PropertyMetadata(null)
        );

        public static readonly DependencyProperty AdjustProtocolParameterCommandProperty = DependencyProperty.Register(
            nameof(AdjustProtocolParameterCommand),
            typeof(ICommand),
            typeof(ProtocolSetupTable),
            new PropertyMetadata(null)
        );

        public static readonly DependencyProperty SelectProtocolCommandProperty = DependencyProperty.Register(
            nameof(SelectProtocolCommand),
            typeof(ICommand),
            typeof(ProtocolSetupTable),
            new PropertyMetadata(null)
        );

        /// <summary>
        /// The protocol types offered for selection; null until bound.
        /// </summary>
        public static readonly DependencyProperty ProtocolsProperty = DependencyProperty.Register(
            nameof(Protocols),
            typeof(IReadOnlyList<ProtocolType>),
            typeof(ProtocolSetupTable),
            new PropertyMetadata(null)
        );

        public ProtocolSetupTable()
        {
            Loaded += (sender, args) =>
            {
                // Runs once the template has produced its buttons. Buttons bound to other ICommand
                // types are skipped, because only DelegateCommandBase is given
                // RaiseCanExecuteChanged here.
                foreach (var button in this.Descendants().OfType<Button>())
                {
                    (button.Command as DelegateCommandBase)?.RaiseCanExecuteChanged();
                }
            };
        }

        static ProtocolSetupTable()
        {
            // Without this override, WPF looks up the style keyed to the base Control type rather
            // than one for ProtocolSetupTable.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ProtocolSetupTable),
                new FrameworkPropertyMetadata(typeof(ProtocolSetupTable))
            );
        }

        public bool Editable
        {
            get => (bool) GetValue(EditableProperty);
            set => SetValue(EditableProperty, value);
        }

        public IProtocol Protocol
        {
            get => (IProtocol) GetValue(ProtocolProperty);
            set => SetValue(ProtocolProperty, value);
        }

        public ICommand AdjustProtocolParameterCommand
        {
            get => (ICommand) GetValue(AdjustProtocolParameterCommandProperty);
            set => SetValue(AdjustProtocolParameterCommandProperty, value);
        }

        public ICommand SelectProtocolCommand
        {
            get => (ICommand) GetValue(SelectProtocolCommandProperty);
            set => SetValue(SelectProtocolCommandProperty, value);
        }

        public IReadOnlyList<ProtocolType> Protocols
        {
            get => (IReadOnlyList<ProtocolType>) GetValue(ProtocolsProperty);
            set => SetValue(ProtocolsProperty, value);
        }
    }
}
