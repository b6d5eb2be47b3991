/*
 * Collects a PIN of up to four digits from key releases, shows it masked, and passes it to the
 * state machine once it is exactly four characters long. Keys edit EnteredPin, whose setter also
 * refreshes ObscuredPin, and each handled key re-evaluates whether Continue may run. Mode and the
 * client name decide the instruction and greeting text. Back and Continue both hand control to
 * state machine transitions.
 */
using System.Windows.Input;
using Galroza.Config;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;

namespace Galroza.ViewModels
{
	public class PinScreenViewModel : BindableBase
	{
		private const int MaxPinLength = 4;
		private string _enteredPin;
		private PinScreenMode? _mode;
		private string _clientName;

		/// <summary>
		/// Fills display values only; no commands and no state machine are set here, so the key and
		/// command paths need the other constructor.
		/// </summary>
		public PinScreenViewModel()
		{
			ClientName = "Sam Example the Sample Tester";
			Mode = PinScreenMode.Login;
			EnteredPin = "5289";
		}
		
		public PinScreenViewModel(string clientName, PinScreenMode? pinMode, GalrozaStateMachine fsm)
		{
			ClientName = clientName;
			Mode = pinMode;
			Fsm = fsm;
			
			BackCommand = new DelegateCommand(OnBackClicked);
			// Continue is enabled only while CanContinue finds exactly MaxPinLength characters;
			// KeyReleased re-queries it after each edit.
			ContinueCommand = new DelegateCommand(OnContinueClicked, CanContinue);
		}
		
		public string EnteredPin
		{
			get { return _enteredPin; }
			set
			{
				_enteredPin = value;
				NotifyPropertyChanged(nameof(EnteredPin));
				NotifyPropertyChanged(nameof(ObscuredPin));
			}
		}

		public PinScreenMode? Mode
		{
			get { return _mode; }
			set
			{
				_mode = value;
				NotifyPropertyChanged(nameof(Mode));
				NotifyPropertyChanged(nameof(Instructions));
				NotifyPropertyChanged(nameof(Greeting));
			}
		}

		public string Instructions
		{
			get
			{
				if (Mode.HasValue)
				{
					switch (Mode.Value)
					{
						case PinScreenMode.Create:
							return "Create your 4-digit PIN";
						case PinScreenMode.ConfirmCreate:
							return "Ok.  Now enter that PIN again to confirm";
						case PinScreenMode.Login:
							return "Login with your PIN to continue";
					}
				}

				return "Enter PIN";
			}
		}

		public string Greeting
		{
			get
			{
				if (string.IsNullOrEmpty(_clientName))
				{
					return "";
				}
				
				// Login mode greets the client; any other mode, or no mode, labels the name as the
				// client instead.
				if (Mode.HasValue && Mode == PinScreenMode.Login)
				{
					return $"Hello: {_clientName.TitleCaseFirstWord()}" ;
				}
				return $"Client: {_clientName.TitleCaseFirstWord()}";
			}
		}

		/// <summary>
		/// A null or empty PIN passes through unchanged; otherwise one asterisk per character, so
		/// "528" shows as "***".
		/// </summary>
		public string ObscuredPin => EnteredPin.IsNullOrEmpty() ? EnteredPin : new string('*', EnteredPin.Length);

		private GalrozaStateMachine Fsm { get; }

		public string ClientName
		{
			get { return _clientName; }
			set
			{
				_clientName = value;
				NotifyPropertyChanged(nameof(ClientName));
				NotifyPropertyChanged(nameof(Instructions));
				NotifyPropertyChanged(nameof(Greeting));
			}
		}

		public DelegateCommand BackCommand { get; set; }
		public DelegateCommand ContinueCommand { get; set; }

		/// <summary>
		/// Digit keys append, Backspace drops the last character, and Enter runs Continue when
		/// allowed; any other key returns early, leaving the event unhandled and skipping the
		/// CanExecute refresh.
		/// </summary>
		internal void KeyReleased(KeyEventArgs e)
		{
			if (e.Key.IsNumber())
			{
				// A fifth digit is ignored: with "5289" entered the length check fails and nothing
				// is appended.
				if (EnteredPin.ShorterThan(MaxPinLength))
				{
					EnteredPin += e.Key.BetterToString();
				}
			}
			else if (e.Key.IsBackSpace())
			{
				EnteredPin = EnteredPin.DropLastLetter();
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
				return;
			}
			
			// Refreshes Continue after every handled key so the button tracks the new PIN length,
			// then marks the key consumed.
			ContinueCommand.RaiseCanExecuteChanged();
			e.Handled = true;
		}

		private void OnBackClicked()
		{
			Fsm.Tran_Back();
		}

		private bool CanContinue()
		{
			return EnteredPin.IsLength(MaxPinLength);
		}

		private void OnContinueClicked()
		{
			Fsm.Tran_AfterPin(EnteredPin);
		}
	}
}
