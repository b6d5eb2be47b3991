/*
 * Builds a client ID from key releases. Digit keys append, Backspace removes the last character,
 * and Enter runs Continue when it is allowed. Only those keys are marked handled. Continue
 * publishes the ID and is enabled while the ID is not empty.
 */
using System.Windows.Input;
using Galroza.Events;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Takes a client's ID number from the keyboard and loads that client.
    /// </summary>
    public class ExistingClientIdViewModel : BindableBase
    {
        private string _enteredClientId = "";

        public ExistingClientIdViewModel(IEventAggregator eventAggregator)
        {
            BackCommand = new DelegateCommand(() => eventAggregator.GetEvent<BackFromEnterClientId>().Publish());
            ContinueCommand = new DelegateCommand(
                () => eventAggregator.GetEvent<ClientIdEntered>().Publish(EnteredClientId),
                () => !string.IsNullOrEmpty(EnteredClientId));
        }

        public string EnteredClientId
        {
            get => _enteredClientId;
            // The callback runs only when the value changes, and it refreshes whether Continue can
            // run.
            set => SetProperty(ref _enteredClientId, value, () => ContinueCommand.RaiseCanExecuteChanged());
        }

        public DelegateCommand BackCommand { get; }

        public DelegateCommand ContinueCommand { get; }

        internal void KeyReleased(KeyEventArgs e)
        {
            if (e.Key.IsNumber())
            {
                // Main-row and number-pad digits both append the digit, so NumPad4 adds "4".
                EnteredClientId += e.Key.BetterToString();
            }
            else if (e.Key.IsBackSpace())
            {
                EnteredClientId = EnteredClientId.DropLastLetter();
            }
            else if (e.Key.IsEnter())
            {
                if (ContinueCommand.CanExecute())
                {
                    ContinueCommand.Execute();
                }
            }
            else
            {
                // Any other key leaves the event unhandled, so it passes on to other handlers.
                return;
            }

            e.Handled = true;
        }
    }
}
