/*
 * Code-behind for the home screen that binds it to HomeScreenViewModel. It calls OnLoad when
 * loaded and detaches the view model's update listener when unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using Galroza.Controls;
using Galroza.ViewModels;

namespace Galroza.HomeScreen;

public partial class HomeScreen : Grid
{
    public HomeScreen(HomeScreenViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += delegate
        {
            viewModel.OnLoad();
        };
        Unloaded += delegate
        {
            ((HomeScreenViewModel)DataContext).ClearListeners();
        };
    }
}
