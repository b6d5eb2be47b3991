/*
 * Overlay control whose only code-side feature is an InstallCommand dependency property, null by
 * default. The hosting view supplies the command that the overlay's markup uses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galroza.Controls.HardwareStatus
{
    /// <summary>
    /// Interaction logic for ControllerDriverNeededOverlay.xaml
    /// </summary>
    public partial class ControllerDriverNeededOverlay : UserControl
    {
        /// <summary>
        /// Because this is a dependency property, the command can come from a data binding instead
        /// of being set in code.
        /// </summary>
        public static readonly DependencyProperty InstallCommandProperty =
            DependencyProperty.Register("InstallCommand", typeof(ICommand), typeof(ControllerDriverNeededOverlay),
                new PropertyMetadata(null));

        public ControllerDriverNeededOverlay()
        {
            InitializeComponent();
        }

        public ICommand InstallCommand
        {
            get => (ICommand) GetValue(InstallCommandProperty);
            set => SetValue(InstallCommandProperty, value);
        }
    }
}
