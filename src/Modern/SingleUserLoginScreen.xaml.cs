/*
 * Sets the given SingleUserLoginViewModel as the screen's data context.
 */
namespace Galroza.Modern {
	using Galroza.ViewModels;
	using System.Windows.Controls;

	public partial class SingleUserLoginScreen {
		public SingleUserLoginScreen(SingleUserLoginViewModel singleLoginViewModel) {
			InitializeComponent();
			DataContext = singleLoginViewModel;
		}
	}
}
