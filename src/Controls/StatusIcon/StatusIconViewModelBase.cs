/*
 * Shared state for status icon view models: a visibility flag, a warning flag, a refresh flag and
 * a visibility command. Each setter goes through SetProperty, which raises PropertyChanged only
 * when the value changes.
 */
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;

namespace Galroza.Controls.StatusIcon
{
    public abstract class StatusIconViewModelBase : BindableBase
    {
        private bool _showWarning;
        private bool _showRefresh;
        private bool _isVisible;
        private DelegateCommand _toggleVisibilityCommand;

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public ICommand ToggleVisibilityCommand
        {
            get => _toggleVisibilityCommand;
            // The cast means assigning an ICommand that is not a DelegateCommand throws
            // InvalidCastException.
            protected set => SetProperty(ref _toggleVisibilityCommand, (DelegateCommand)value);
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set => SetProperty(ref _showWarning, value);
        }

        public bool ShowRefresh
        {
            get => _showRefresh;
            set => SetProperty(ref _showRefresh, value);
        }
    }
}
