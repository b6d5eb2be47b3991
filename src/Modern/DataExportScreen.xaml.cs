/*
 * Code-behind for the data-export screen: it builds the XAML Grid, binds the given view model and
 * puts keyboard focus in the client name box.
 */
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Modern
{
    /// <summary>
    /// Interaction logic for DataExportScreen.xaml
    /// </summary>
    public partial class DataExportScreen : Grid
    {
        public DataExportScreen(DataExportViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ClientNameBox.Focus();
        }
    }
}
