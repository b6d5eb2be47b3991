/*
 * Binds the screen to an ExistingClientIdViewModel and forwards each key release to the view
 * model's KeyReleased.
 */
namespace Galroza.Modern {
	using System.Windows;
	using System.Windows.Input;

	using ViewModels;

	/// <summary>
	/// Interaction logic for ExistingClientIdScreen.xaml
	/// </summary>
	public partial class ExistingClientIdScreen {

		public ExistingClientIdScreen( ExistingClientIdViewModel viewModel ) {
			InitializeComponent();
			ViewModel = viewModel;

			DataContext = viewModel;
		}

		private ExistingClientIdViewModel ViewModel { get; }

		private void HandleKeyRelease( object sender, KeyEventArgs e ) {
			ViewModel.KeyReleased( e );
		}
	}
}
