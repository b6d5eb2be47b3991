/*
 * A templated WPF control that lists a SessionManager's sessions in its PART_ComboBox selector and
 * hands user picks to a bound command. Setting SessionManager moves the PropertyChanged
 * subscription from the old manager to the new one, and any notification from it re-syncs the
 * selector's ItemsSource and selection. OnApplyTemplate finds the selector part, moves the
 * SelectionChanged handler onto it and syncs again, because the manager may be set before the
 * template exists. When the user picks a session other than the manager's current one,
 * SelectedSessionChangedCommand runs with it, if CanExecute allows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Galroza.Services.Session;
using Galroza.Util;

namespace Galroza.Controls.SessionDisplay
{
    [TemplatePart(Name = "PART_ComboBox", Type = typeof(Selector))]
    public class SessionDisplay : Control
    {
        /// <summary>
        /// Stays null until OnApplyTemplate finds the part, and sync calls return early until then.
        /// </summary>
        private Selector _selector;
        public SessionManager SessionManager
        {
            get => (SessionManager)GetValue(SessionManagerProperty);
            set => SetValue(SessionManagerProperty, value);
        }
        /// <summary>
        /// The change callback unsubscribes from the old manager before subscribing to the new one,
        /// so a replaced manager no longer drives this control.
        /// </summary>
        public static readonly DependencyProperty SessionManagerProperty =
            DependencyProperty.Register(
                nameof(SessionManager),
                typeof(SessionManager),
                typeof(SessionDisplay),
                new PropertyMetadata(null, (o, args) => { ((SessionDisplay)o).OnSessionManagerChanged((SessionManager)args.OldValue, (SessionManager)args.NewValue); }));

        public ICommand AddSessionCommand
        {
            get => (ICommand)GetValue(AddSessionCommandProperty);
            set => SetValue(AddSessionCommandProperty, value);
        }

        public static readonly DependencyProperty AddSessionCommandProperty =
            DependencyProperty.Register(nameof(AddSessionCommand), typeof(ICommand), typeof(SessionDisplay), new PropertyMetadata(null));

        public ICommand SelectedSessionChangedCommand
        {
            get => (ICommand)GetValue(SelectedSessionChangedCommandProperty);
            set => SetValue(SelectedSessionChangedCommandProperty, value);
        }

        public static readonly DependencyProperty SelectedSessionChangedCommandProperty =
            DependencyProperty.Register(nameof(SelectedSessionChangedCommand), typeof(ICommand), typeof(SessionDisplay), new PropertyMetadata(null));

        public ICommand LogoutAllCommand
        {
            get => (ICommand)GetValue(LogoutAllCommandProperty);
            set => SetValue(LogoutAllCommandProperty, value);
        }

        public static readonly DependencyProperty LogoutAllCommandProperty =
            DependencyProperty.Register(nameof(LogoutAllCommand), typeof(ICommand), typeof(SessionDisplay), new PropertyMetadata(null));

        /// <summary>
        /// Points the default style lookup at this type, so the theme template that supplies
        /// PART_ComboBox is applied.
        /// </summary>
        static SessionDisplay()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SessionDisplay),
                new FrameworkPropertyMetadata(typeof(SessionDisplay)));
        }

        private void OnSessionManagerChanged(SessionManager oldValue, SessionManager newValue)
        {
            if (oldValue != null)
            {
                RemoveListeners(oldValue);
            }

            if (newValue != null)
            {
                AddListeners(newValue);
                UpdateSourceAndSelection(newValue.Sessions, newValue.CurrentSession);
            }
        }

        private void AddListeners(SessionManager newValue)
        {
            newValue.PropertyChanged += SessionManagerPropertyChanged;
        }

        /// <summary>
        /// Ignores which property changed and does a full re-sync, reading the dependency property
        /// rather than sender.
        /// </summary>
        private void SessionManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateSourceAndSelection(SessionManager.Sessions, SessionManager.CurrentSession);
        }

        private void UpdateSourceAndSelection(
            System.Collections.ObjectModel.ObservableCollection<Galroza.Services.Session.Session> sessions,
            Galroza.Services.Session.Session currentSession)
        {
            if (_selector == null)
            {
                return;
            }

            // The selection is captured before ItemsSource may be replaced, because replacing the
            // source can reset it.
            var selectedItem = _selector.SelectedItem;

            // Reassigns only when the collection instance differs, so the same collection is not
            // re-bound on every notification.
            if (sessions != _selector.ItemsSource)
            {
                _selector.ItemsSource = sessions;
            }

            if (sessions == null)
            {
                return;
            }

            // The manager's current session takes precedence, and otherwise the earlier pick is
            // kept if it is still listed. For example, with sessions {A, B}, current session C and
            // B previously selected, B is selected again. If neither is listed, the selection is
            // left as the selector leaves it.
            if (sessions.Contains(currentSession))
            {
                _selector.SelectedItem = currentSession;
                return;
            }

            if (selectedItem != null && sessions.Contains((Galroza.Services.Session.Session)selectedItem))
            {
                _selector.SelectedItem = selectedItem;
            }
        }

        private void RemoveListeners(SessionManager oldValue)
        {
            oldValue.PropertyChanged -= SessionManagerPropertyChanged;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Detaching from the previous part keeps a re-templated control from reacting to a
            // discarded selector.
            if (_selector != null)
            {
                _selector.SelectionChanged -= SelectorSelectionChanged;
            }

            _selector = GetTemplateChild("PART_ComboBox") as Selector;
            if (_selector != null)
            {
                _selector.SelectionChanged += SelectorSelectionChanged;
            }

            if (SessionManager != null)
            {
                UpdateSourceAndSelection(SessionManager.Sessions, SessionManager.CurrentSession);
            }
        }

        private void SelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var session = _selector.SelectedItem;
            // Null selections, such as those from a source swap, are skipped. Selections equal to
            // CurrentSession are also skipped, so the programmatic syncing in
            // UpdateSourceAndSelection does not run the command.
            if (session != null && session != SessionManager?.CurrentSession && SelectedSessionChangedCommand?.CanExecute(session) == true)
            {
                SelectedSessionChangedCommand.Execute(session);
            }
        }
    }
}
