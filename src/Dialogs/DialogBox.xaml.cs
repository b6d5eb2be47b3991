/*
 * A panel that shows a title and an error message and runs a caller-supplied action when its OK
 * button is clicked. The action is fixed at construction, and Error writes straight into the
 * ErrorMsg text element.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Dialogs
{
    /// <summary>
    /// Interaction logic for DialogBox.xaml
    /// </summary>
    public partial class DialogBox : StackPanel
    {
        public static readonly DependencyProperty WinTitleProperty =
            DependencyProperty.Register("WinTitle", typeof(string), typeof(DialogBox));

        /// <summary>
        /// May be null; ok_Click uses a null-conditional call, so in that case OK does nothing.
        /// </summary>
        private readonly Action _onOkClicked;

        public DialogBox(Action onOkClicked)
        {
            _onOkClicked = onOkClicked;
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            _onOkClicked?.Invoke();
        }

        public string Error
        {
            // Write-only; there is no getter, and the text lives only in ErrorMsg.Text.
            set { ErrorMsg.Text = value; }
        }

        public string WinTitle
        {
            get { return (string) GetValue(WinTitleProperty); }
            set { SetValue(WinTitleProperty, value); }
        }
    }
}
