/*
 * Code-behind for a checklist row control. It registers three bindable dependency properties:
 * OnThisStep and ThisStepDone, both defaulting to false, and Text, defaulting to null.
 */
using System.Windows.Controls;
using System.Windows;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    /// <summary>
    /// Interaction logic for TestRepChecklistItem.xaml
    /// </summary>
    public partial class TestRepChecklistItem : UserControl
    {
        /// <summary>
        /// WPF bindings set these values through SetValue without calling the CLR wrappers, so
        /// logic added to the wrappers would not run for bound values.
        /// </summary>
        public static readonly DependencyProperty OnThisStepProperty =
            DependencyProperty.Register("OnThisStep", typeof(bool), typeof(TestRepChecklistItem), new PropertyMetadata(false));

        public static readonly DependencyProperty ThisStepDoneProperty =
            DependencyProperty.Register("ThisStepDone", typeof(bool), typeof(TestRepChecklistItem), new PropertyMetadata(false));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TestRepChecklistItem), new PropertyMetadata(null));


        /// <summary>
        /// InitializeComponent loads the control's XAML and must run before the visual tree is
        /// used.
        /// </summary>
        public TestRepChecklistItem()
        {
            InitializeComponent();
        }

        public bool OnThisStep
        {
            get { return (bool)GetValue(OnThisStepProperty); }
            set { SetValue(OnThisStepProperty, value); }
        }


        public bool ThisStepDone
        {
            get { return (bool)GetValue(ThisStepDoneProperty); }
            set { SetValue(ThisStepDoneProperty, value); }
        }


        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
