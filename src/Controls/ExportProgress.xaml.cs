/*
 * WPF panel that exposes a title and a numeric progress as dependency properties, so its markup
 * and callers can bind to them. It has no logic of its own beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Controls
{
    /// <summary>
    /// Interaction logic for ExportProgress.xaml
    /// </summary>
    public partial class ExportProgress : StackPanel
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ExportProgress), new PropertyMetadata(null));


        /// <summary>
        /// Defaults to 0.0. No range is enforced here, so any double the caller sets is stored as
        /// is.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(ExportProgress), new PropertyMetadata(0.0));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public ExportProgress()
        {
            InitializeComponent();
        }
    }
}
