/*
 * A panel view that takes its ChoiceViewModel through the constructor and uses it as its
 * DataContext.
 */
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Dialogs
{
    /// <summary>
    /// Interaction logic for ChoiceScreen.xaml
    /// </summary>
    public partial class ChoiceScreen : StackPanel
    {
        public ChoiceScreen(ChoiceViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

    }
}
