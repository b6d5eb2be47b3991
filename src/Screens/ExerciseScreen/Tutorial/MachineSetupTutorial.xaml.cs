/*
 * Code-behind for the machine setup tutorial user control; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace Galroza.Screens.ExerciseScreen.Tutorial
{
    /// <summary>
    /// Interaction logic for MachineSetupTutorial.xaml
    /// </summary>
    public partial class MachineSetupTutorial : UserControl
    {
        public MachineSetupTutorial()
        {
            InitializeComponent();
        }
    }
}
