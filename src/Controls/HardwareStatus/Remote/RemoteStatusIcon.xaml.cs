/*
 * Code-behind for the remote icon view; it binds the view to the injected view model.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus.Remote
{
    public partial class RemoteStatusIcon : UserControl
    {
        public RemoteStatusIcon(RemoteStatusIconViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
