/*
 * Code-behind for the add-user panel; it only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Controls.AddUser
{
    public partial class AddUserBox : StackPanel
    {
        public AddUserBox()
        {
            InitializeComponent();
        }
    }
}
