/*
 * Code-behind for the dashboard screen, a Grid built from its XAML layout with the given view
 * model as its data context.
 */
using Galroza.ViewModels;
using Galroza.Model;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Modern
{
    /// <summary>
    /// Interaction logic for DashboardScreen.xaml
    /// </summary>
    public partial class DashboardScreen : Grid
    {
        public DashboardScreen(DashboardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
