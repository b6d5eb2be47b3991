/*
 * Code-behind for the admin screen, a Grid whose bindings read from the view model supplied by the
 * caller.
 */
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Modern
{
    /// <summary>
    /// Interaction logic for AdminScreen.xaml
    /// </summary>
    public partial class AdminScreen : Grid
    {
        public AdminScreen(AdminScreenViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
