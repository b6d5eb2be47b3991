/*
 * A panel view that binds to the MachineOrientationViewModel passed in by setting it as
 * DataContext.
 */
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Dialogs
{
    /// <summary>
    /// Interaction logic for MachineOrientation.xaml
    /// </summary>
    public partial class MachineOrientation : StackPanel
    {
        public MachineOrientation(MachineOrientationViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
