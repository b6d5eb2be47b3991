/*
 * Code-behind that loads the summary screen's XAML and binds it to the given
 * SummaryScreenViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Modern;

public partial class SummaryScreen : Grid
{
    public SummaryScreen(SummaryScreenViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
