/*
 * A drop-down picker control that lets the user choose one ExerciseConfiguration from a nested
 * list, with all of its state held in dependency properties for XAML binding. The constructor
 * gives SelectItemCommand a DelegateCommand that calls SelectItem. SelectItem sets SelectedItem,
 * closes the drop-down, and then forwards the chosen item to whatever
 * HandleSelectionChangedCommand the host has bound. Each change to SelectedItem runs a
 * property-changed callback, which recomputes SelectedItemName: "All" when nothing is selected,
 * otherwise the name of the exercise type.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Prism.Commands;

namespace Galroza.AppControls
{
    /// <summary>
    /// Interaction logic for DashboardExercisePickList.xaml
    /// </summary>
    public partial class DashboardExercisePickList: UserControl
    {
        /// <summary>
        /// Defaults to null, not "All". It only becomes "All" once SelectedItem changes to null, so
        /// until a first selection change the shown name is null.
        /// </summary>
        public static readonly DependencyProperty SelectedItemNameProperty =
            DependencyProperty.Register("SelectedItemName",

                                        typeof(string), typeof(DashboardExercisePickList),
                                        new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ItemsSource"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(List<List<ExerciseConfiguration>>),
                typeof(DashboardExercisePickList),
                new PropertyMetadata((List<List<ExerciseConfiguration>>)null));


        /// <summary>
        /// Identifies the <see cref="SelectedItem"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(
                nameof(SelectedItem),
                typeof(ExerciseConfiguration),
                typeof(DashboardExercisePickList),
                new PropertyMetadata(
                    null,
                    (o, args) =>
                    {
                        // The callback is static, so the control instance is taken from the
                        // sender. WPF raises it only when the new value differs from the old one.
                        var self = (DashboardExercisePickList)o;
                        self.UpdateSelectedItemName();
                    }));

        /// <summary>
        /// Identifies the <see cref="IsDropDownOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(
                nameof(IsDropDownOpen),
                typeof(bool),
                typeof(DashboardExercisePickList),
                new PropertyMetadata(false));


        /// <summary>
        /// Identifies the <see cref="SelectItemCommand"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectItemCommandProperty =
            DependencyProperty.Register(
                nameof(SelectItemCommand),
                typeof(ICommand),
                typeof(DashboardExercisePickList),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="HandleSelectionChangedCommand"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HandleSelectionChangedCommandProperty =
            DependencyProperty.Register(
                nameof(HandleSelectionChangedCommand),
                typeof(DelegateCommand<ExerciseConfiguration>),
                typeof(DashboardExercisePickList),
                new PropertyMetadata(null));

        /// <summary>
        /// Target of SelectItemCommand. It receives the item picked in the list, which may be null
        /// if the command is executed without a parameter.
        /// </summary>
        private void SelectItem(ExerciseConfiguration obj)
        {
            // Setting this first triggers the change callback, so SelectedItemName is already
            // updated before the host command runs.
            this.SelectedItem = obj;

            // Resets IsDropDownOpen after every pick, even when the same item is picked again.
            this.IsDropDownOpen = false;

            // This runs on every pick, including a repeat of the current item, although in that
            // case SelectedItemName is not recomputed. If the host has bound no command, nothing
            // happens here.
            this.HandleSelectionChangedCommand?.Execute(obj);
        }

        private void UpdateSelectedItemName()
        {
            // For example, null gives "All", and an item whose ExerciseType maps through Name() to
            // "Squat" gives "Squat".
            SelectedItemName = SelectedItem == null 
                                   ? "All" 
                                   : SelectedItem.ExerciseType.Name();
        }

        public DashboardExercisePickList()
        {
            InitializeComponent();

            // Assigned as a local value per instance. A later binding or assignment to
            // SelectItemCommand replaces it, and SelectItem would then no longer be reached.
            this.SelectItemCommand = new DelegateCommand<ExerciseConfiguration>(SelectItem);
        }

        public string SelectedItemName
        {
            get { return (string)GetValue(SelectedItemNameProperty); }
            set { SetValue(SelectedItemNameProperty, value); }
        }
        /// <summary>
        /// The nested list is stored and exposed for binding only; no code in this class reads it.
        /// </summary>
        public List<List<ExerciseConfiguration>> ItemsSource
        {
            get => (List<List<ExerciseConfiguration>>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }


        public ExerciseConfiguration SelectedItem
        {
            get => (ExerciseConfiguration)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }


        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }


        public ICommand SelectItemCommand
        {
            get => (ICommand)GetValue(SelectItemCommandProperty);
            set => SetValue(SelectItemCommandProperty, value);
        }


        /// <summary>
        /// Typed as the concrete Prism DelegateCommand&lt;ExerciseConfiguration&gt;, so a bound
        /// value must be that type, not an arbitrary ICommand.
        /// </summary>
        public DelegateCommand<ExerciseConfiguration> HandleSelectionChangedCommand
        {
            get => (DelegateCommand<ExerciseConfiguration>) GetValue(HandleSelectionChangedCommandProperty);
            set => SetValue(HandleSelectionChangedCommandProperty, value);
        }
    }
}
