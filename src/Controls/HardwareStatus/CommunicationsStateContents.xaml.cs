/*
 * Details panel built around a StateWrapper passed in as its data context, so its markup binds to
 * the wrapped hardware status's captions and buttons.
 */
using System.Windows.Controls;

namespace Galroza.Controls.HardwareStatus
{
    /// <summary>
    /// Interaction logic for CommunicationsStateContents.xaml
    /// </summary>
    public partial class CommunicationsStateContents : StackPanel
    {
        public CommunicationsStateContents(StateWrapper dataContext)
        {
            InitializeComponent();
            DataContext = dataContext;
        }
    }
}
