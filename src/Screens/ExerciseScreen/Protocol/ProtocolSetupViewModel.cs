/*
 * Wraps one protocol for the setup table and keeps it in step with a parent exercise view model.
 * When the parent's Protocol changes, the wrapped protocol is replaced. When the parent's
 * MovementMode changes, Protocols is re-announced, because it reads the mode's allowed list.
 * Choosing a protocol goes back to the parent through SetProtocol, and Dispose detaches the
 * handler from the parent's events.
 */
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Util;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public class ProtocolSetupViewModel : BindableBase, IDisposable
    {
        private IProtocol _protocol;
        private readonly IProtocolSetupCompatible _parentViewModel;

        public ProtocolSetupViewModel(
                IProtocol protocol,
                IProtocolSetupCompatible parentViewModel
        )
        {
            // After each adjustment the enabled state is re-queried, since the new value may have
            // reached a limit. With no protocol the command stays disabled.
            AdjustProtocolParameterCommand = new DelegateCommand<string>(
                s =>
                {
                    Protocol.AdjustParameter(s);
                    AdjustProtocolParameterCommand.RaiseCanExecuteChanged();
                },
                s => Protocol?.CanAdjustParameter(s) == true
            );
            Protocol = protocol;

            if (Protocol != null)
            {
                AdjustProtocolParameterCommand.RaiseCanExecuteChanged();
            }

            _parentViewModel = parentViewModel;
            _parentViewModel.PropertyChanged += ParentViewModelOnPropertyChanged;
            // A null type does nothing; otherwise the choice is handed to the parent.
            SelectProtocolCommand = new DelegateCommand<ProtocolType?>(
                type =>
                {
                    if (type != null)
                    {
                        parentViewModel.SetProtocol(type.Value);
                    }
                }
            );
        }

        private void ParentViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                // Goes through the setter, which also refreshes the adjust command so the new
                // protocol's limits apply at once.
                case nameof(_parentViewModel.Protocol):
                    Protocol = _parentViewModel.Protocol;
                    break;
                case nameof(_parentViewModel.MovementMode):
                    NotifyPropertyChanged(nameof(Protocols));
                    break;
            }
        }

        public IProtocol Protocol
        {
            get => _protocol;
            internal set
            {
                _protocol = value;
                NotifyPropertyChanged(nameof(Protocol));
                
                if (value != null)
                {
                    AdjustProtocolParameterCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public DelegateCommand<string> AdjustProtocolParameterCommand { get; }
        public DelegateCommand<ProtocolType?> SelectProtocolCommand { get; set; }
        /// <summary>
        /// Null while the parent has no movement mode.
        /// </summary>
        public IReadOnlyList<ProtocolType> Protocols => _parentViewModel.MovementMode?.ProtocolsAllowed;

        public void Dispose()
        {
            // Without this, the parent's event keeps a reference to this view model.
            _parentViewModel.PropertyChanged -= ParentViewModelOnPropertyChanged;
        }
    }
}
