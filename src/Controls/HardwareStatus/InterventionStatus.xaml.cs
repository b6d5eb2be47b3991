/*
 * Details panel whose constructor takes its view model and sets it as the data context, so the
 * markup binds to the intervention wizard's state.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus
{
    /// <summary>
    /// Interaction logic for InterventionStatus.xaml
    /// </summary>
    public partial class InterventionStatus : StackPanel
    {
        public InterventionStatus(InterventionStatusViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
