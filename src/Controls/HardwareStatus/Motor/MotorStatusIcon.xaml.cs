using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus.Motor
{
    public partial class MotorStatusIcon : UserControl
    {
        public MotorStatusIcon(MotorStatusIconViewModel viewModel)
        {
            // The view model is injected and becomes the binding source for the XAML.
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
