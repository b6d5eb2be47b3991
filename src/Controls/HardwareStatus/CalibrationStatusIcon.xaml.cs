/*
 * Code-behind for a user control whose content and behaviour come entirely from its XAML markup.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus
{
    /// <summary>
    /// Interaction logic for CalibrationStatusIcon.xaml
    /// </summary>
    public partial class CalibrationStatusIcon : UserControl
    {
        public CalibrationStatusIcon()
        {
            InitializeComponent();
        }
    }
}
