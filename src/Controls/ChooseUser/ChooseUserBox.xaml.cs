using System.Windows.Controls;

namespace Galroza.Controls.ChooseUser
{
    /// <summary>
    /// Interaction logic for ChooseUserBox.xaml
    /// </summary>
    public partial class ChooseUserBox : StackPanel
    {

        /// <summary>
        /// Loads the layout defined in ChooseUserBox.xaml before the panel is used.
        /// </summary>
        public ChooseUserBox()
        {
            InitializeComponent();
        }
    }
}
