/*
 * A header control that only loads its XAML and exposes a bindable ViewGraphCommand; it has no
 * other logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Services;

namespace Galroza.AppControls
{
    /// <summary>
    /// Interaction logic for ExerciseGroupSummaryHeader.xaml
    /// </summary>
    public partial class ExerciseGroupSummaryHeader
    {
        /// <summary>
        /// Defaults to null, so nothing is bound until a command is set.
        /// </summary>
        public static readonly DependencyProperty ViewGraphCommandProperty = DependencyProperty.Register(
            "ViewGraphCommand", 
            typeof(ICommand), 
            typeof(ExerciseGroupSummaryHeader), 
            new PropertyMetadata(default(ICommand))
            );

        public ExerciseGroupSummaryHeader()
        {
            InitializeComponent();
        }

        public ICommand ViewGraphCommand
        {
            get { return (ICommand) GetValue(ViewGraphCommandProperty); }
            set { SetValue(ViewGraphCommandProperty, value); }
        }
    }
}
