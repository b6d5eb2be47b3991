/*
 * Code-behind for the force icon view; it binds the view to the injected view model.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus.Force
{
    public partial class ForceStatusIcon : UserControl
    {
        public ForceStatusIcon(ForceStatusIconViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
