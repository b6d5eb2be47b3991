/*
 * Code-behind for a StackPanel whose layout comes from its XAML, loaded by InitializeComponent in
 * the constructor. It adds five dependency properties that the markup or a parent can bind to. Two
 * flags control whether the large and small increment are offered, and both default to true, so a
 * panel that sets neither shows both. The increments are kept as strings, the same form that the
 * ViewModelHelpers tester and setter parse with int.Parse. AdjustCommand defaults to null, so
 * nothing is wired until a binding supplies a command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galroza.Screens.ExerciseScreen.Controls
{
    public partial class AdjustmentPanel : StackPanel
    {
        public AdjustmentPanel()
        {
            // Must run before any use of the named elements declared in the XAML, since it builds
            // them.
            this.InitializeComponent();
        }

        /// <summary>
        /// Defaults to true, so the large increment is visible unless a binding turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowLargeIncrementProperty =
            DependencyProperty.Register("ShowLargeIncrement", typeof (bool), typeof (AdjustmentPanel), new PropertyMetadata(true));

        public bool ShowLargeIncrement
        {
            get { return (bool) this.GetValue(ShowLargeIncrementProperty); }
            set { this.SetValue(ShowLargeIncrementProperty, value); }
        }

        public static readonly DependencyProperty ShowSmallIncrementProperty =
            DependencyProperty.Register("ShowSmallIncrement", typeof (bool), typeof (AdjustmentPanel), new PropertyMetadata(true));

        public bool ShowSmallIncrement
        {
            get { return (bool) this.GetValue(ShowSmallIncrementProperty); }
            set { this.SetValue(ShowSmallIncrementProperty, value); }
        }
        
        /// <summary>
        /// Null by default; the panel has no command until one is bound.
        /// </summary>
        public static readonly DependencyProperty AdjustCommandProperty =
            DependencyProperty.Register("AdjustCommand", typeof(ICommand), typeof(AdjustmentPanel), new PropertyMetadata(null));

        public ICommand AdjustCommand
        {
            get { return (ICommand)GetValue(AdjustCommandProperty); }
            set { SetValue(AdjustCommandProperty, value); }
        }

        /// <summary>
        /// String.Empty by default rather than null, so text bound to an unset increment shows
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty LargeIncrementProperty =
            DependencyProperty.Register("LargeIncrement", typeof(string), typeof(AdjustmentPanel), new PropertyMetadata(string.Empty));

        public string LargeIncrement
        {
            get { return (string)GetValue(LargeIncrementProperty); }
            set { SetValue(LargeIncrementProperty, value); }
        }

        public static readonly DependencyProperty SmallIncrementProperty =
            DependencyProperty.Register("SmallIncrement", typeof(string), typeof(AdjustmentPanel), new PropertyMetadata(string.Empty));

        public string SmallIncrement
        {
            get { return (string)GetValue(SmallIncrementProperty); }
            set { SetValue(SmallIncrementProperty, value); }
        }
    }
}
