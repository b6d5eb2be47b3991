/*
 * Binds the screen to a PinScreenViewModel and hands each key release to its KeyReleased, which
 * owns all PIN input handling.
 */
namespace Galroza.Modern {
	using System.Windows;
	using System.Windows.Input;

	using ViewModels;

	/// <summary>
	/// Interaction logic for PinScreen.xaml
	/// </summary>
	public partial class PinScreen {

		private readonly PinScreenViewModel _viewModel;

		public PinScreen( PinScreenViewModel viewModel ) {
			InitializeComponent();

			_viewModel = viewModel;
			DataContext = viewModel;
		}

		private void HandleKeyRelease( object sender, KeyEventArgs e ) {
			_viewModel.KeyReleased( e );
		}
	}
}
