/*
 * A WPF window with a Message dependency property. The property defaults to null and can be set in
 * code or bound in XAML.
 */
using System.Windows;

namespace Galroza.SystemUtils

{
    public partial class SplashScreen : Window
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(SplashScreen),
                new PropertyMetadata(null));

        public SplashScreen()
        {
            InitializeComponent();
        }

        public string Message
        {
            get
            {
                // The wrapper only calls GetValue and SetValue, so bindings that write through the
                // dependency property behave the same as code that sets Message.
                return (string)GetValue(MessageProperty);
            }
            set
            {
                SetValue(MessageProperty, value);
            }
        }
    }

}
