// File: MainShell.xaml.cs
namespace Galroza.Screens.MainShell
{
    using Galroza.Behaviors;
    using Galroza.Config;
    using Galroza.Controls.AddUser;
    using Galroza.Controls.ChooseUser;
    using Galroza.Controls.HardwareStatus;
    using Galroza.Controls.StatusIcon;
    using Galroza.Data;
    using Galroza.Data.Dao;
    using Galroza.Data.Domain;
    using Galroza.Infrastructure;
    using Galroza.Infrastructure.Events;
    using Galroza.Services;
    using Galroza.Services.Auth;
    using Galroza.Services.ControllerDetection;
    using Galroza.Services.Session;
    using Galroza.Services.Session.Events;
    using Galroza.Util.Wpf.Extensions;
    using Galroza.Util.Wpf.VisualTreeLinq;
    using global::Prism.Events;
    using global::Prism.Mvvm;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MainShell.xaml
    /// </summary>
    public partial class MainShell : Grid
    {
        /// <summary>
        /// Set in InitHardwareRelatedProperties and may be null there; the popup logic null-checks
        /// it, and the change handler receives it as the sender instead.
        /// </summary>
        private ControllerDetectionHandler _controllerDetection;
        private readonly IEventAggregator _eventAggregator;
        private readonly SessionManager _sessionManager;
        private MachineOptions _options;
        private SessionWrapper _sessionWrapper;
        /// <summary>
        /// Maps each content element that declared an OtherIcons panel to the children moved out of
        /// it into the control bar, so RestoreButtons can put them back when the content is
        /// replaced.
        /// </summary>
        private readonly Dictionary<DependencyObject, List<UIElement>> _buttonsToRestore = new Dictionary<DependencyObject, List<UIElement>>();
        /// <summary>
        /// Set only by InitHardwareRelatedProperties; the status update methods and
        /// HideStatusIfVisible use it without a null check, so that call is expected before any
        /// mouse-up reaches the shell.
        /// </summary>
        private StatusContentsDecider _decider;

        /// <summary>
        /// Subscribes to Prism events that show and hide the overlay boxes; AddUserVisible and
        /// ChooseUserVisible are cleared on both cancel and completion, so each box hides however
        /// it ends.
        /// </summary>
        public MainShell(IEventAggregator eventAggregator, SessionManager sessionManager)
        {
            _eventAggregator = eventAggregator;
            _sessionManager = sessionManager;
            InitializeComponent();
            Transition = "LeftTransition";
            // The command only publishes InstallControllerDriver; the install itself is done by
            // whatever subscribes to that event.
            InstallCommand = new global::Prism.Commands.DelegateCommand(() => eventAggregator.GetEvent<InstallControllerDriver>().Publish());
            Unloaded += (sender, args) =>
                        {
                            if (_controllerDetection != null)
                            {
                                _controllerDetection.PropertyChanged -= ControllerDetectionChanged;
                            }
                        };

            eventAggregator.GetEvent<AddSession>().Subscribe(() => { AddUserVisible = true; });
            eventAggregator.GetEvent<CanceledAddUser>().Subscribe(() => { AddUserVisible = false; });
            eventAggregator.GetEvent<AddSessionFromUser>().Subscribe(user => { AddUserVisible = false; });

            eventAggregator.GetEvent<MultipleUsersExistWithSameName>().Subscribe(HandleMultipleUsersSameName);
            eventAggregator.GetEvent<CanceledMultiUserSelect>().Subscribe(() => { ChooseUserVisible = false; });
            eventAggregator.GetEvent<UserSelected>().Subscribe(user => { ChooseUserVisible = false; });

            // The reason is stored before the box is made visible, so the box appears already
            // bound to the new cause.
            eventAggregator.GetEvent<ShowLocalSignUpDisabled>().Subscribe(reason =>
            {
                LocalSignUpDisabledReason = reason;
                LocalSignUpDisabledBoxVisible = true;
            });

            // Only ever opens the hardware panel: the toggle runs only when a decider exists and
            // is hidden, so a repeated request does not close it.
            eventAggregator.GetEvent<ShowHardwareBox>().Subscribe(() =>
            {
                if (_decider != null && !_decider.IsVisible)
                {
                    _decider.ToggleVisibilityCommand.Execute(null);
                }
            });
        }


        /// <summary>
        /// Must run before a MultipleUsersExistWithSameName event arrives, since
        /// HandleMultipleUsersSameName uses _sessionWrapper and _options.
        /// </summary>
        public void InitMultiUserCapabilities(AddUserViewModel addUserViewModel, MachineOptions options, SessionWrapper sessionWrapper)
        {
            AddUserBox.DataContext = addUserViewModel;
            _options = options;
            _sessionWrapper = sessionWrapper;
        }

        /// <summary>
        /// decider must not be null. Its current IsVisible and DetailsVisible are applied at once,
        /// because later values arrive only through DeciderOnPropertyChanged. controllerDetection
        /// may be null, which leaves the driver popup hidden.
        /// </summary>
        public void InitHardwareRelatedProperties(
            ControllerDetectionHandler controllerDetection, StatusContentsDecider decider)
        {
            _controllerDetection = controllerDetection;
            _decider = decider;
            _decider.PropertyChanged += DeciderOnPropertyChanged;
            UpdateStatusVisibility();
            UpdateStatusDetailsVisibility();

            var viewModel = new TopStatusDisplayViewModel(_decider, _sessionManager, _eventAggregator);
            MainControlBar.DataContext = viewModel;

            // Example: a handler that needs the driver and is not ready gives true; once IsReady
            // turns true, ControllerDetectionChanged sets it back to false.
            ShowDriverPopup = _controllerDetection != null && _controllerDetection.NeedsPsMoveDriver && !_controllerDetection.IsReady;

            if (_controllerDetection != null)
            {
                _controllerDetection.PropertyChanged += ControllerDetectionChanged;
            }
        }

        private void DeciderOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other decider property are ignored.
            switch (e.PropertyName)
            {
                case nameof(StatusContentsDecider.IsVisible):
                    UpdateStatusVisibility();
                    break;
                case nameof(StatusContentsDecider.DetailsVisible):
                    UpdateStatusDetailsVisibility();
                    break;
            }
        }

        private void UpdateStatusDetailsVisibility()
        {
            StatusDetailsVisible = _decider.DetailsVisible;
        }

        private void UpdateStatusVisibility()
        {
            StatusBox.Visibility = _decider.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each change runs HandleContentChanged, which moves the Loaded subscription from the old
        /// content to the new one.
        /// </summary>
        public static readonly DependencyProperty DisplayContentProperty =
            DependencyProperty.Register("DisplayContent", typeof(object), typeof(MainShell), new PropertyMetadata(null, (o, args) => ((MainShell)o).HandleContentChanged(args)));

        public object DisplayContent
        {
            get => GetValue(DisplayContentProperty);
            set => SetValue(DisplayContentProperty, value);
        }

        public static readonly DependencyProperty TransitionProperty =
            DependencyProperty.Register("Transition", typeof(string), typeof(MainShell), new PropertyMetadata(null));

        public string Transition
        {
            get => (string)GetValue(TransitionProperty);
            set => SetValue(TransitionProperty, value);
        }

        public static readonly DependencyProperty MainDisplayLabelProperty =
            DependencyProperty.Register("MainDisplayLabel", typeof(string), typeof(MainShell), new PropertyMetadata(null));

        public string MainDisplayLabel
        {
            get => (string)GetValue(MainDisplayLabelProperty);
            set => SetValue(MainDisplayLabelProperty, value);
        }

        public bool StatusDetailsVisible
        {
            get => (bool)GetValue(StatusDetailsVisibleProperty);
            set => SetValue(StatusDetailsVisibleProperty, value);
        }

        public static readonly DependencyProperty StatusDetailsVisibleProperty =
            DependencyProperty.Register("StatusDetailsVisible", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        /// <summary>
        /// Attached to an element inside the displayed content; SetContentProperties copies the
        /// first value it finds onto the hosting Window's Title.
        /// </summary>
        public static readonly DependencyProperty WindowTitleProperty =
            DependencyProperty.RegisterAttached("WindowTitle", typeof(string), typeof(MainShell), new PropertyMetadata(null));

        public static string GetWindowTitle(DependencyObject element)
        {
            return (string)element.GetValue(WindowTitleProperty);
        }

        public static void SetWindowTitle(DependencyObject element, string value)
        {
            element.SetValue(WindowTitleProperty, value);
        }

        /// <summary>
        /// Read from the content and bound onto the control bar's DisplayString.
        /// </summary>
        public static readonly DependencyProperty MainLabelAttachedProperty =
            DependencyProperty.RegisterAttached("MainLabel", typeof(string), typeof(MainShell), new PropertyMetadata(null));

        /// <summary>
        /// Bound two-way, so toggling mute in the control bar writes back to the content element
        /// that declared it.
        /// </summary>
        public static readonly DependencyProperty MuteProperty =
            DependencyProperty.RegisterAttached("Mute", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public static bool? GetMute(DependencyObject element)
        {
            return (bool?)element.GetValue(MuteProperty);
        }

        public static void SetMute(DependencyObject element, bool value)
        {
            element.SetValue(MuteProperty, value);
        }

        public static readonly DependencyProperty DisplayMuteIconProperty =
            DependencyProperty.RegisterAttached("DisplayMuteIcon", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public static bool GetDisplayMuteIcon(DependencyObject element)
        {
            return (bool)element.GetValue(DisplayMuteIconProperty);
        }

        public static void SetDisplayMuteIcon(DependencyObject element, bool value)
        {
            element.SetValue(DisplayMuteIconProperty, value);
        }

        /// <summary>
        /// Holds a panel of extra buttons in the content; its children are moved into the control
        /// bar while that content is shown.
        /// </summary>
        public static readonly DependencyProperty OtherIconsProperty =
            DependencyProperty.RegisterAttached("OtherIcons", typeof(StackPanel), typeof(MainShell), new PropertyMetadata(null));

        public static StackPanel GetOtherIcons(DependencyObject element)
        {
            return (StackPanel)element.GetValue(OtherIconsProperty);
        }

        public static void SetOtherIcons(DependencyObject element, StackPanel value)
        {
            element.SetValue(OtherIconsProperty, value);
        }

        public static readonly DependencyProperty BusyIndicatorContentProperty =
            DependencyProperty.Register("BusyIndicatorContent", typeof(object), typeof(MainShell), new PropertyMetadata(null));

        public object BusyIndicatorContent
        {
            get => GetValue(BusyIndicatorContentProperty);
            set => SetValue(BusyIndicatorContentProperty, value);
        }

        public static readonly DependencyProperty InstallCommandProperty =
            DependencyProperty.Register("InstallCommand", typeof(System.Windows.Input.ICommand), typeof(MainShell), new PropertyMetadata(null));

        public System.Windows.Input.ICommand InstallCommand
        {
            get => (System.Windows.Input.ICommand)GetValue(InstallCommandProperty);
            set => SetValue(InstallCommandProperty, value);
        }

        public static readonly DependencyProperty ShowDriverPopupProperty =
            DependencyProperty.Register("ShowDriverPopup", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public bool ShowDriverPopup
        {
            get => (bool)GetValue(ShowDriverPopupProperty);
            set => SetValue(ShowDriverPopupProperty, value);
        }

        public static readonly DependencyProperty AddUserVisibleProperty =
            DependencyProperty.Register("AddUserVisible", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public bool AddUserVisible
        {
            get => (bool)GetValue(AddUserVisibleProperty);
            set => SetValue(AddUserVisibleProperty, value);
        }

        public static readonly DependencyProperty ChooseUserVisibleProperty =
            DependencyProperty.Register("ChooseUserVisible", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public bool ChooseUserVisible
        {
            get => (bool)GetValue(ChooseUserVisibleProperty);
            set => SetValue(ChooseUserVisibleProperty, value);
        }

        private void HandleMultipleUsersSameName(string clientName)
        {
            // Looks up every user with the given name inside a session, then shows the chooser
            // over that list.
            var users = _sessionWrapper.RunInSession(f =>
                   new LoginService(f.Get<UserDao>(), f.Get<PinAuthDao>()).GetUsersWithName(clientName));

            ChooseUserBox.DataContext = new ChooseUserScreenViewModel(users, _options, _eventAggregator, _sessionWrapper);
            ChooseUserVisible = true;
        }

        private void ControllerDetectionChanged(object sender, PropertyChangedEventArgs args)
        {
            if (sender is ControllerDetectionHandler controllerDetection)
            {
                switch (args.PropertyName)
                {
                    case nameof(ControllerDetectionHandler.IsReady):
                    case nameof(ControllerDetectionHandler.NeedsPsMoveDriver):
                        // Dependency properties must be set on their dispatcher thread, so the
                        // update is posted there; IsReady and NeedsPsMoveDriver are read when the
                        // posted action runs, not when the event fired.
                        ActionExtensions.RunOnDispatcherAsync(() =>
                        {
                            ShowDriverPopup = !controllerDetection.IsReady &&
                                              controllerDetection.NeedsPsMoveDriver;
                        });
                        break;
                }
            }
        }

        public static void SetMainLabel(DependencyObject element, string value)
        {
            element.SetValue(MainLabelAttachedProperty, value);
        }

        public static string GetMainLabel(DependencyObject element)
        {
            return (string)element.GetValue(MainLabelAttachedProperty);
        }

        /// <summary>
        /// Skipped until the shell is loaded, because the Window lookup walks the shell's ancestors
        /// and First throws if none is a Window.
        /// </summary>
        private void SetContentProperties(FrameworkElement content)
        {
            if (!IsLoaded)
            {
                return;
            }

            // Strings fall back to "" and flags to false when no element in the content sets them,
            // so values from the previous content do not linger.
            this.TraverseAndBind(MainControlBar, TopStatusDisplay.DisplayStringProperty, MainLabelAttachedProperty, "", content);
            this.TraverseAndSet(this.Ancestors().First(a => a is Window), Window.TitleProperty, WindowTitleProperty, "", content);
            this.TraverseAndBind(MainControlBar, TopStatusDisplay.MuteProperty, MuteProperty, false, content, bindTwoWay: true);
            this.TraverseAndSet(MainControlBar, TopStatusDisplay.DisplayMuteIconProperty, DisplayMuteIconProperty, false, content);
            // A new horizontal panel is made on each call, so the control bar receives a panel
            // holding only this content's buttons.
            this.TraverseAndCombineChildren(MainControlBar, TopStatusDisplay.OtherIconsProperty, OtherIconsProperty, new StackPanel{ Orientation = Orientation.Horizontal }, content);
        }

        /// <summary>
        /// Moves the children of each OtherIcons panel found in the content into includeInThisPanel
        /// and records them in _buttonsToRestore. Example: two panels holding buttons A, B and C
        /// give a target panel A, B, C; if no panel has children, the target property is set to
        /// null.
        /// </summary>
        private void TraverseAndCombineChildren<TTarget>(TTarget target, DependencyProperty targetProperty, DependencyProperty attachedProperty, Panel includeInThisPanel, FrameworkElement content) where TTarget : FrameworkElement
        {
            if (!IsLoaded || !content.IsLoaded)
            {
                return;
            }

            // Only local values count; values that come from a style or inheritance are ignored.
            var elements = content.DescendantsAndSelf().Where(d => d.ReadLocalValue(attachedProperty) != DependencyProperty.UnsetValue);

            var buttonsToHaveEnabled = new Collection<UIElement>();
            foreach (var element in elements)
            {
                var children = (Panel)element.GetValue(attachedProperty);
                // Replaces any earlier record for this element.
                _buttonsToRestore[element] = new List<UIElement>();

                foreach (var child in children.Children)
                {
                    buttonsToHaveEnabled.Add((UIElement) child);
                    _buttonsToRestore[element].Add((UIElement) child);
                }

                // A WPF element can have only one parent, so the children must leave their old
                // panel before they are added to the target.
                children.Children.Clear();
                foreach (var enabled in buttonsToHaveEnabled)
                {
                    // buttonsToHaveEnabled keeps growing across elements, so buttons already moved
                    // for an earlier element are skipped rather than added twice.
                    if (!includeInThisPanel.Children.Contains(enabled))
                    {
                        includeInThisPanel.Children.Add(enabled);
                    }
                }
            }
            target.SetValue(targetProperty, includeInThisPanel.Children.Count > 0 ? includeInThisPanel : null);
        }

        /// <summary>
        /// Copies the value of the first element in DescendantsAndSelf order that has a local value
        /// for attachedProperty, or defaultValue if none does, onto target; a null depObject falls
        /// back to the shell itself.
        /// </summary>
        private void TraverseAndSet<TTarget, TValue>(TTarget target, DependencyProperty targetProperty, DependencyProperty attachedProperty, TValue defaultValue, FrameworkElement depObject) where TTarget : DependencyObject
        {
            if (!IsLoaded)
            {
                return;
            }

            if (depObject == null)
            {
                depObject = this;
            }

            var withTitle = depObject.DescendantsAndSelf().FirstOrDefault(dep => dep.ReadLocalValue(attachedProperty) != DependencyProperty.UnsetValue);
            object value = withTitle != null ? withTitle.GetValue(attachedProperty) : defaultValue;
            target.SetValue(targetProperty, value);
        }

        private void HandleContentChanged(DependencyPropertyChangedEventArgs args)
        {
            // The old content gets its moved buttons back and loses its Loaded handler; the new
            // content shows the busy indicator until its Loaded fires. Content that is not a
            // FrameworkElement gets neither.
            var oldFe = args.OldValue as FrameworkElement;
            if (oldFe != null)
            {
                RestoreButtons(oldFe);
                oldFe.Loaded -= HandleContentLoaded;
            }

            if (args.NewValue is FrameworkElement fe)
            {
                ShowBusyIndicator("Loading");
                fe.Loaded += HandleContentLoaded;
            }
        }

        /// <summary>
        /// Moves each recorded button from the control bar's current panel back to the panel of the
        /// element that declared it; elements with no record are skipped, and handled entries are
        /// removed so the dictionary drops the old content.
        /// </summary>
        private void RestoreButtons(FrameworkElement oldFe)
        {
            var buttonsToRestore = oldFe.DescendantsAndSelf().Where(d => d.ReadLocalValue(OtherIconsProperty) != DependencyProperty.UnsetValue);
            var from = MainControlBar.OtherIcons;
            foreach (var element in buttonsToRestore)
            {
                if (!_buttonsToRestore.TryGetValue(element, out var buttons))
                {
                    continue;
                }
                var to = (Panel)element.GetValue(OtherIconsProperty);
                foreach (var button in buttons)
                {
                    from.Children.Remove(button);
                    to.Children.Add(button);
                }
                buttons.Clear();
                _buttonsToRestore.Remove(element);
            }
        }

        /// <summary>
        /// By the time Loaded is raised the content reports IsLoaded, so the IsLoaded check in
        /// TraverseAndCombineChildren passes; properties are re-read on every load of the element.
        /// </summary>
        private void HandleContentLoaded(object sender, RoutedEventArgs e)
        {
            HideBusyIndicator();

            var element = (FrameworkElement)sender;
            SetContentProperties(element);
            ReEnableButtons(element);
        }

        /// <summary>
        /// Takes object so DisplayContent can be passed directly; for content that is not a
        /// FrameworkElement only the control bar's icons are handled, and those only when
        /// OtherIcons is not null.
        /// </summary>
        private void ReEnableButtons(object element)
        {
            if (element is FrameworkElement fe)
            {
                DisableAfterClickBehavior.ReEnableButtons(fe);
            }

            if (MainControlBar.OtherIcons != null)
            {
                DisableAfterClickBehavior.ReEnableButtons(MainControlBar.OtherIcons);
            }
        }

        public void ShowBusyIndicator(string label)
        {
            BusyIndicatorContent = label;
            BusyIndicator.IsBusy = true;
        }

        public void HideBusyIndicator()
        {
            BusyIndicator.IsBusy = false;
        }

        /// <summary>
        /// Any mouse-up in the shell, seen in the preview phase before children handle it, hides
        /// the status panel unless the pointer is over the panel or its icon.
        /// </summary>
        protected override void OnPreviewMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            HideStatusIfVisible();
        }

        private void HideStatusIfVisible()
        {
            if (!StatusBox.IsMouseOver && !MainControlBar.StatusIcon.IsMouseOver)
            {
                _decider.IsVisible = false;
            }
        }

        public bool LocalSignUpDisabledBoxVisible
        {
            get => (bool)GetValue(LocalSignUpDisabledBoxVisibleProperty);
            set => SetValue(LocalSignUpDisabledBoxVisibleProperty, value);
        }

        public static readonly DependencyProperty LocalSignUpDisabledBoxVisibleProperty =
            DependencyProperty.Register("LocalSignUpDisabledBoxVisible", typeof(bool), typeof(MainShell), new PropertyMetadata(false));

        public SignupDisabledReason LocalSignUpDisabledReason
        {
            get => (SignupDisabledReason) GetValue(LocalSignUpDisabledReasonProperty);
            set => SetValue(LocalSignUpDisabledReasonProperty, value);
        }

        public static readonly DependencyProperty LocalSignUpDisabledReasonProperty =
            DependencyProperty.Register("LocalSignUpDisabledReason", typeof(SignupDisabledReason), typeof(MainShell), new PropertyMetadata(default(SignupDisabledReason)));

        /// <summary>
        /// Hides the box and restarts sign-up with an entry point marking it as following a failed
        /// local attempt.
        /// </summary>
        private void HandleRetrySignup(object sender, RoutedEventArgs e)
        {
            LocalSignUpDisabledBoxVisible = false;
            _eventAggregator.GetEvent<BeganNewClientSignUp>().Publish(SignupEntryPoint.StartSessionAfterFailedLocalSignupAttempt);
        }

        private void HandleCancelSignup(object sender, RoutedEventArgs e)
        {
            // Cancel only hides the box; the displayed content's buttons and the control bar icons
            // are then passed to DisableAfterClickBehavior.ReEnableButtons.
            LocalSignUpDisabledBoxVisible = false;
            ReEnableButtons(DisplayContent);
        }

        private void HandleCloseHardwareStatus(object sender, RoutedEventArgs e)
        {
            // A toggle, so it closes the panel only if it is open; it does nothing before a
            // decider is set.
            _decider?.ToggleVisibilityCommand.Execute(null);
        }
    }
}
