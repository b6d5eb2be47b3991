/*
 * Drives a sign-up form as a cycle of typeable fields. The screen asks the view model to select a
 * field, and the view model's OnFieldSelected event moves keyboard focus to the matching text box.
 * Key presses are filtered by the view model's SelectedField; Enter and Tab advance along a fixed
 * order. Height-feet, month and day boxes also advance by themselves once full.
 */
namespace Galroza.Modern {
	using System.Windows.Input;
	using Galroza.Util.Extensions;
	using Galroza.Util.Wpf.Extensions;

	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	using ViewModels;

	using Xceed.Wpf.Toolkit;

	/// <summary>
	/// Interaction logic for NewClientSignUpScreen.xaml
	/// </summary>
	public partial class NewClientSignUpScreen {

		private readonly NewClientScreenViewModel _viewModel;

		public NewClientSignUpScreen( NewClientScreenViewModel viewModel ) {
			InitializeComponent();
			viewModel.OnFieldSelected += HandleFieldSelected;

			_viewModel = viewModel;

			DataContext = viewModel;

			// Selection is set on Loaded rather than in the constructor, since focus can only move
			// once the controls are in the visual tree.
			Loaded += ( s, e ) => {
				_viewModel.FieldSelected( TypeableClientField.FirstName );
			};
		}

		private void SelectFirstName( object sender, RoutedEventArgs e ) {
			// Events raised from an AutoCompleteTextBox are ignored, so they don't reset the
			// selected field to this one.
			if ( e.OriginalSource is Aviad.WPF.Controls.AutoCompleteTextBox ) {
				return;
			}
			_viewModel.FieldSelected( TypeableClientField.FirstName );
		}

		private void SelectLastName( object sender, RoutedEventArgs e ) {
			if ( e.OriginalSource is Aviad.WPF.Controls.AutoCompleteTextBox ) {
				return;
			}
			_viewModel.FieldSelected( TypeableClientField.LastName );
		}

		private void SelectHeightFeet( object sender, RoutedEventArgs e ) {
			if ( e.OriginalSource is Aviad.WPF.Controls.AutoCompleteTextBox ) {
				return;
			}
			_viewModel.FieldSelected( TypeableClientField.HeightFeet );
		}

		private void SelectHeightInches( object sender, RoutedEventArgs e ) {
			if ( e.OriginalSource is Aviad.WPF.Controls.AutoCompleteTextBox ) {
				return;
			}
			_viewModel.FieldSelected( TypeableClientField.HeightInches );
		}

		/// <summary>
		/// Unlike the name and height handlers, the date handlers don't check the event source.
		/// </summary>
		private void SelectDobMonth( object sender, RoutedEventArgs e ) {
			_viewModel.FieldSelected( TypeableClientField.DobMonth );
		}

		private void SelectDobDay( object sender, RoutedEventArgs e ) {
			_viewModel.FieldSelected( TypeableClientField.DobDay );
		}

		private void SelectDobYear( object sender, RoutedEventArgs e ) {
			_viewModel.FieldSelected( TypeableClientField.DobYear );
		}

		private void HandleKeyPressed( object sender, KeyEventArgs e ) {
			HandleKeyPressed( e );
		}

		private void HandleKeyPressed( KeyEventArgs e ) {
			// Shift and function keys are let through before any field filter can block them.
			if ( e.Key.IsShift() || e.Key.IsFunctionKey() ) {
				return; // do not block shift key or f-keys
			}

			if ( e.Key.IsEnter() || e.Key.IsTab() ) {
				SelectNextField();
				// Marking Enter and Tab handled stops their default action, so only
				// SelectNextField moves focus.
				e.Handled = true;
				return;
			}

			switch ( _viewModel.SelectedField ) {
				case TypeableClientField.FirstName:
					ProcessFirstNameKeyPressed( e );
					break;
				case TypeableClientField.LastName:
					ProcessLastNameKeyPressed( e );
					break;
				case TypeableClientField.Gender:
					ProcessGenderKeyPressed( e );
					break;
				case TypeableClientField.HeightFeet:
					ProcessHeightKeyPressed( e );
					break;
				case TypeableClientField.DobMonth:
					ProcessDateOfBirthKeyPressed( e );
					break;
			}
		}

		private void ProcessFirstNameKeyPressed( KeyEventArgs e ) {
			// Space ends the first name: it moves to the last name and is swallowed, so a first
			// name holds no spaces.
			if ( e.Key.IsSpace() ) {
				SelectNextField();
				e.Handled = true;
				return;
			}

			if ( !e.Key.IsLetter() && !e.Key.IsNumber() && !e.Key.IsBackSpace() ) {
				e.Handled = true; // block any not letter, space, or number character
			}
		}

		private void ProcessLastNameKeyPressed( KeyEventArgs e ) {
			// The last name accepts spaces as well as letters, digits and backspace.
			if ( !e.Key.IsSpace() && !e.Key.IsLetter() && !e.Key.IsNumber() && !e.Key.IsBackSpace() ) {
				e.Handled = true; // block any not letter, space, or number character
			}
		}

		private void ProcessGenderKeyPressed( KeyEventArgs e ) {
			// Every key is blocked while gender is selected.
			e.Handled = true;
		}

		private void ProcessDateOfBirthKeyPressed( KeyEventArgs e ) {
			if ( !e.Key.IsNumber() && !e.Key.IsBackSpace() ) {
				e.Handled = true; // block any not number or backspace character
			}
		}

		private void ProcessHeightKeyPressed( KeyEventArgs e ) {
			if ( !e.Key.IsNumber() && !e.Key.IsBackSpace() ) {
				e.Handled = true; // block any not number or backspace character
			}
		}

		private void SelectNextField() {
			// The map forms one cycle: FirstName → LastName → HeightFeet → HeightInches → DobMonth
			// → DobDay → DobYear, and DobYear wraps back to FirstName.
			var nextField = new Dictionary< TypeableClientField, TypeableClientField > {
				{ TypeableClientField.FirstName, TypeableClientField.LastName },
				{ TypeableClientField.LastName, TypeableClientField.HeightFeet },
				{ TypeableClientField.HeightFeet, TypeableClientField.HeightInches },
				{ TypeableClientField.HeightInches, TypeableClientField.DobMonth },
				{ TypeableClientField.DobMonth, TypeableClientField.DobDay },
				{ TypeableClientField.DobDay, TypeableClientField.DobYear },
				{ TypeableClientField.DobYear, TypeableClientField.FirstName }
			};

			// Looks up the successor of the current selection and hands it to the view model,
			// which drives focus through OnFieldSelected.
			_viewModel.FieldSelected( nextField[ _viewModel.SelectedField ] );
		}

		private void HandleFieldSelected( object sender, TypeableClientField selectedField ) {
			// Only the seven fields in the cycle have a text box to focus; any other value leaves
			// focus unchanged.
			switch ( selectedField ) {
				case TypeableClientField.FirstName:
					FirstNameTextBox.Focus();
					break;
				case TypeableClientField.LastName:
					LastNameTextBox.Focus();
					break;
				case TypeableClientField.HeightFeet:
					HeightFeetTextBox.Focus();
					break;
				case TypeableClientField.HeightInches:
					HeightInchesTextBox.Focus();
					break;
				case TypeableClientField.DobMonth:
					DobMonthTextBox.Focus();
					break;
				case TypeableClientField.DobDay:
					DobDayTextBox.Focus();
					break;
				case TypeableClientField.DobYear:
					DobYearTextBox.Focus();
					break;
			}
		}

		private void HeightFeetTextBox_TextChanged( object sender, TextChangedEventArgs e ) {
			// Feet take a single digit, so typing "5" jumps straight to the inches box.
			if ( HeightFeetTextBox.Text.IsLength( 1 ) ) {
				// The focus check means only text typed into this box advances the form, not text
				// set while another field has focus.
				if ( HeightFeetTextBox.IsFocused ) {
					SelectNextField();
				}
			}
		}

		private void DobMonthTextBox_TextChanged( object sender, TextChangedEventArgs e ) {
			// Month takes two digits: "0" stays here, "07" moves on to the day box.
			if ( DobMonthTextBox.Text.IsLength( 2 ) ) {
				if ( DobMonthTextBox.IsFocused ) {
					SelectNextField();
				}
			}
		}

		private void DobDayTextBox_TextChanged( object sender, TextChangedEventArgs e ) {
			// Day advances after two digits as well; the year box has no auto-advance and is left
			// with Enter or Tab.
			if ( DobDayTextBox.Text.IsLength( 2 ) ) {
				if ( DobDayTextBox.IsFocused ) {
					SelectNextField();
				}
			}
		}
	}
}
