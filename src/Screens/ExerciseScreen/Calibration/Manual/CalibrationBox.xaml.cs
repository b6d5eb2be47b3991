/*
 * Code-behind for a StackPanel-based calibration box that only loads its XAML.
 */
using System.Windows.Controls;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    public partial class CalibrationBox : StackPanel
    {
        public CalibrationBox()
        {
            InitializeComponent();
        }
    }
}
