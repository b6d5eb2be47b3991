/*
 * Sets a MultiUserLoginViewModel as the screen's data context.
 */
namespace Galroza.Modern {
	using Galroza.ViewModels;
	using System.Windows.Controls;

	public partial class MultiUserLoginScreen {
		public MultiUserLoginScreen( MultiUserLoginViewModel viewModel ) {
			InitializeComponent();

			DataContext = viewModel;
		}
	}
}
