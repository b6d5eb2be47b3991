/*
 * Code-behind for the e-stop icon view; it binds the view to the injected view model.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus.Estop
{
    public partial class EstopStatusIcon : UserControl
    {
        public EstopStatusIcon(EstopStatusIconViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
