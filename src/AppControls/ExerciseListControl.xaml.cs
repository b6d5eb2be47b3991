/*
 * Shows exercise groups. Assigning Exercises copies the groups of that ExerciseSelectionList into
 * ActualItemGroups, the collection the XAML binds to, and ItemClickedCommand is exposed as a
 * bindable command with no logic here. The copy is taken only when Exercises changes, so groups
 * added to the list later do not appear until Exercises is replaced.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Services;

namespace Galroza.AppControls
{
    /// <summary>
    ///     Interaction logic for ExerciseListControl.xaml
    /// </summary>
    public partial class ExerciseListControl
    {
        public static readonly DependencyProperty ActualItemGroupsProperty = DependencyProperty.Register(
            "ActualItemGroups", 
            typeof(ObservableCollection<ExerciseGroup>), 
            typeof(ExerciseListControl), 
            new PropertyMetadata(default(ObservableCollection<ExerciseGroup>))
            );

        public static readonly DependencyProperty ItemClickedCommandProperty = DependencyProperty.Register(
            "ItemClickedCommand", 
            typeof(ICommand), 
            typeof(ExerciseListControl), 
            new PropertyMetadata(default(ICommand))
            );

        /// <summary>
        /// The change callback rebuilds ActualItemGroups from the new value every time Exercises
        /// changes.
        /// </summary>
        public static readonly DependencyProperty ExercisesProperty = DependencyProperty.Register(
            "Exercises", 
            typeof(ExerciseSelectionList), 
            typeof(ExerciseListControl), 
            new PropertyMetadata(default(ExerciseSelectionList), (o, args) => ((ExerciseListControl) o).UpdateItemGroups((ExerciseSelectionList) args.NewValue))
            );

        public ExerciseListControl()
        {
            InitializeComponent();
            // Created once per instance and afterwards only cleared and refilled, so bindings keep
            // pointing at the same collection.
            ActualItemGroups = new ObservableCollection<ExerciseGroup>();
        }

        public ObservableCollection<ExerciseGroup> ActualItemGroups
        {
            get { return (ObservableCollection<ExerciseGroup>) GetValue(ActualItemGroupsProperty); }
            set { SetValue(ActualItemGroupsProperty, value); }
        }

        public ICommand ItemClickedCommand
        {
            get { return (ICommand) GetValue(ItemClickedCommandProperty); }
            set { SetValue(ItemClickedCommandProperty, value); }
        }

        /// <summary>
        /// Clears first, so a null list leaves the control empty; otherwise groups are appended in
        /// the order list.Groups yields them.
        /// </summary>
        private void UpdateItemGroups(ExerciseSelectionList list)
        {
            ActualItemGroups.Clear();

            if (list == null)
            {
                return;
            }

            foreach (var exerciseGroup in list.Groups)
            {
                ActualItemGroups.Add(exerciseGroup);
            }
        }

        public ExerciseSelectionList Exercises
        {
            get { return (ExerciseSelectionList) GetValue(ExercisesProperty); }
            set { SetValue(ExercisesProperty, value); }
        }
    }
}
