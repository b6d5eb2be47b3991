/*
 * A templated WPF control that lists exercise sets with notes and provides a text box for editing
 * the notes of the selected set. The host binds in commands to save, find a set, close and load
 * more sets. The control wraps save-then-find and save-then-close into internal commands for its
 * template, so edits are saved before the selection moves or the box closes. EnteredNotes flows
 * one way into ActualNotes, which the template edits two-way, and ActualNotes is the text that
 * gets saved. While loaded, each visibility change moves keyboard focus after a short delay: to
 * the entry box when shown, or back to the window when hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Galroza.Data.Domain;
using Galroza.Util.Wpf.VisualTreeLinq;
using Prism.Commands;
using Control = System.Windows.Controls.Control;

namespace Galroza.Screens.Notes {

    [TemplatePart(Name = "PART_NoteSetsList", Type = typeof(ListView))]
    [TemplatePart(Name = "PART_NoteEntryBox", Type = typeof(TextBox))]
    public class NotesBox : Control {
        public static readonly DependencyProperty LoadMoreSetsCommandProperty;

        public static readonly DependencyProperty SaveCommandProperty;

        /// <summary>
        /// EnteredNotes is the incoming value from the host, and each change to it overwrites
        /// ActualNotes. ActualNotes is the editable copy that the save commands pass on.
        /// </summary>
        public static readonly DependencyProperty EnteredNotesProperty;
        public static readonly DependencyProperty ActualNotesProperty;

        public static readonly DependencyProperty FindSetCommandProperty;
        public static readonly DependencyProperty InternalFindSetCommandProperty;

        public static readonly DependencyProperty CloseCommandProperty;

        public static readonly DependencyProperty InternalDoneCommandProperty;
        public static readonly DependencyProperty AllNotesProperty;
        public static readonly DependencyProperty SelectedSetProperty;
        public static readonly DependencyProperty LocationDataLineProperty;

        public ICommand LoadMoreSetsCommand {
            get => (ICommand)GetValue(LoadMoreSetsCommandProperty);
            set => SetValue(LoadMoreSetsCommandProperty, value);
        }

        public ICommand InternalFindSetCommand {
            get => (ICommand)GetValue(InternalFindSetCommandProperty);
            set => SetValue(InternalFindSetCommandProperty, value);
        }

        public ICommand FindSetCommand {
            get => (ICommand)GetValue(FindSetCommandProperty);
            set => SetValue(FindSetCommandProperty, value);
        }

        public string ActualNotes {
            get =>(string) GetValue(ActualNotesProperty);
            set => SetValue(ActualNotesProperty, value);
        }

        public ICommand CloseCommand {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }

        public ICommand InternalDoneCommand {
            get => (ICommand)GetValue(InternalDoneCommandProperty);
            set => SetValue(InternalDoneCommandProperty, value);
        }

        public ICommand SaveCommand {
            get => (ICommand)GetValue(SaveCommandProperty);
            set => SetValue(SaveCommandProperty, value);
        }

        public string EnteredNotes {
            get => (string)GetValue(EnteredNotesProperty);
            set => SetValue(EnteredNotesProperty, value);
        }

        public IEnumerable<ExerciseSet> AllNotes {
            get => (IEnumerable<ExerciseSet>)GetValue(AllNotesProperty);
            set => SetValue(AllNotesProperty, value);
        }

        /// <summary>
        /// Runs from the SelectedSet change callback. If the template is not applied yet, or no
        /// container has been generated for the set, the lookup yields null and nothing scrolls.
        /// </summary>
        private void ScrollSelectedSetIntoView() {
            (NotesSetsList?.ItemContainerGenerator.ContainerFromItem(SelectedSet) as FrameworkElement)?.BringIntoView();
        }
        public ExerciseSet SelectedSet {
            get => (ExerciseSet)GetValue(SelectedSetProperty);
            set => SetValue(SelectedSetProperty, value);
        }

        public string LocationDataLine {
            get => (string)GetValue(LocationDataLineProperty);
            set => SetValue(LocationDataLineProperty, value);
        }

        public NotesBox() {
            // Saves ActualNotes while the old set is still selected, then asks the host to find
            // the new set, so the text is recorded against the set it was typed for. Neither
            // SaveCommand nor FindSetCommand is null-checked, so both must be bound before this
            // runs.
            InternalFindSetCommand = new DelegateCommand<ExerciseSet>(
                set => {
                    SaveCommand.Execute(ActualNotes);
                    FindSetCommand.Execute(set);
                });

            // Same save-first order as the find command, then closes; SaveCommand and CloseCommand
            // must both be bound.
            InternalDoneCommand = new DelegateCommand(() => {
                SaveCommand.Execute(ActualNotes);
                CloseCommand.Execute(null);
            });

            // Subscribes only while loaded and applies the focus rule once for the current
            // visibility. A control that is already visible when it loads raises no
            // IsVisibleChanged, so that first call is needed.
            Loaded += async (s, e) => {
                IsVisibleChanged += VisibleChangedHandler;
                await HandleVisibleChanged(IsVisible);
            };

            // Detaches so an unloaded control no longer reacts to visibility changes; Loaded
            // re-attaches it.
            Unloaded += (s, e) => {
                IsVisibleChanged -= VisibleChangedHandler;
            };

            // This is essential so that we don't "lose" focus as once happened.
            Focusable = true;
        }

        private async void VisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e) {
            var isVisible = (bool)e.NewValue;
            await HandleVisibleChanged(isVisible);
        }

        /// <summary>
        /// shouldFocus true puts focus in the note entry box; false returns it to the enclosing
        /// window. The IsLoaded check comes after the 50 ms delay, so a control unloaded during the
        /// wait changes nothing.
        /// </summary>
        private async Task HandleVisibleChanged(bool shouldFocus) {
            if (DesignerProperties.GetIsInDesignMode(this)) {
                return;
            }
            await Task.Delay(50);
            if (!IsLoaded) {
                //Apparently the view models sometimes tell this control to display but the control is not on the visual tree yet...
                return;
            }

            // Uses the first Window the Ancestors helper returns; without one there is no focus
            // scope to set, so the method exits.
            var focusedElement = this.Ancestors<Window>().Cast<Window>().FirstOrDefault();
            if (focusedElement == null) {
                return;
            }

            var focusScope = FocusManager.GetFocusScope(focusedElement);
            // NoteEntryBox is set in OnApplyTemplate, which throws if the part is missing, so once
            // the template is applied this is not null.
            IInputElement elementToFocus = !shouldFocus ? (IInputElement)focusedElement : NoteEntryBox;
            
            FocusManager.SetFocusedElement(focusScope, elementToFocus);
        }

        /// <summary>
        /// Caches both required parts. A template lacking either one fails here with an exception
        /// rather than later with null references in focus or scrolling.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            NoteEntryBox = GetTemplateChild("PART_NoteEntryBox") as TextBox;
            NotesSetsList = GetTemplateChild("PART_NoteSetsList") as ItemsControl;
            if (NoteEntryBox == null) {
                throw new Exception("Required Part: PART_NoteEntryBox doesn't exist!");
            }

            if (NotesSetsList == null) {
                throw new Exception("Required part: PART_NoteSetsList doesn't exist!");
            }
        }
        private ItemsControl NotesSetsList { get; set; }
        private TextBox NoteEntryBox { get; set; }

        static NotesBox() {
            LoadMoreSetsCommandProperty = DependencyProperty.Register(
                nameof(LoadMoreSetsCommand),
                typeof(ICommand), typeof(NotesBox));

            SaveCommandProperty = DependencyProperty.Register(
                nameof(SaveCommand), typeof(ICommand), typeof(NotesBox));

            // The change callback copies the new value into ActualNotes and turns null into an
            // empty string. The text box therefore never receives null, and a set whose Notes is
            // null is edited as "".
            EnteredNotesProperty = DependencyProperty.Register(
                nameof(EnteredNotes), typeof(string), typeof(NotesBox),
                new PropertyMetadata(null, (d, args) => {
                    ((NotesBox)d).ActualNotes = args.NewValue as string ?? "";
                }));

            // Two-way by default with PropertyChanged updates, so a binding in the template pushes
            // every keystroke into ActualNotes without extra binding settings.
            ActualNotesProperty = DependencyProperty.Register(
                nameof(ActualNotes), typeof(string), typeof(NotesBox),
                new FrameworkPropertyMetadata{
                    BindsTwoWayByDefault = true, 
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});

            FindSetCommandProperty = DependencyProperty.Register(
                nameof(FindSetCommand),
                typeof(ICommand),
                typeof(NotesBox));

            InternalFindSetCommandProperty = DependencyProperty.Register(nameof(InternalFindSetCommand), typeof(ICommand),
                typeof(NotesBox));

            CloseCommandProperty = DependencyProperty.Register(
                nameof(CloseCommand),
                typeof(ICommand),
                typeof(NotesBox));

            InternalDoneCommandProperty = DependencyProperty.Register(nameof(InternalDoneCommand), typeof(ICommand),
                typeof(NotesBox));
            
            AllNotesProperty = DependencyProperty.Register(
                nameof(AllNotes), typeof(IEnumerable<ExerciseSet>), typeof(NotesBox));

            // Each selection change scrolls the newly selected set's row into view.
            SelectedSetProperty = DependencyProperty.Register(
                nameof(SelectedSet), typeof(ExerciseSet), typeof(NotesBox), 
                new PropertyMetadata(null, (o, args) => {
                    ((NotesBox)o).ScrollSelectedSetIntoView();
                    }));

            LocationDataLineProperty = DependencyProperty.Register(
                nameof(LocationDataLine), typeof(string), typeof(NotesBox));
            
            // Directs the default style lookup to the NotesBox type, so the theme style supplies
            // the template with the two required parts.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NotesBox),
                new FrameworkPropertyMetadata(typeof(NotesBox)));
        }
    }
}
