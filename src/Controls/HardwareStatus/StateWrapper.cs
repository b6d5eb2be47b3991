/*
 * Adapts an IHardwareStatus, received as the "state" navigation parameter, for binding.
 * OnNavigatedTo moves the subscriptions from the previous state and its Buttons collection to the
 * new ones, republishes the captions and rebuilds the wrapped buttons. After that, property
 * changes on the state are forwarded under the same names, and a replaced Buttons collection is
 * resubscribed. Edits inside the collection rebuild Buttons on the dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.Wpf.Extensions;
using Prism.Mvvm;
using Prism.Regions;

namespace Galroza.Controls.HardwareStatus
{
    public class StateWrapper : BindableBase, INavigationAware
    {
        private void ButtonsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Rebuilds from scratch instead of applying the change arguments, so the wrapped list
            // always mirrors _stateButtons in full and in order. Dispatching keeps edits to the
            // bound collection on the UI thread, whatever thread raised the change.
            Action updateAction = () =>
            {
                Buttons.Clear();
                Buttons.AddRange(_stateButtons.Select(b => new ButtonDescriptionWrapper(b)));
            };

            updateAction.RunOnDispatcherAsync();
        }

        private IHardwareStatus _state;
        private ObservableCollection<ButtonDescription> _stateButtons;

        private void BuildButtons()
        {
            // Assigning a new collection instead of clearing the old one makes the setter raise a
            // change notification for Buttons.
            Buttons = new ObservableCollection<ButtonDescriptionWrapper>(
                _state.Buttons.Select(b => new ButtonDescriptionWrapper(b)));
        }

        /// <summary>
        /// Before the first navigation _state is null, so this fallback caption is shown.
        /// </summary>
        public string MainStatus => _state?.MainStatus ?? "Status: Initializing the thing...";

        public string SubStatus => _state.SubStatus;

        private double _subStatusFontSize;

        public double SubStatusFontSize
        {
            get => _subStatusFontSize;
            set => SetProperty(ref _subStatusFontSize, value);
        }

        private ObservableCollection<ButtonDescriptionWrapper> _buttons;

        public ObservableCollection<ButtonDescriptionWrapper> Buttons
        {
            get => _buttons;
            private set => SetProperty(ref _buttons, value);
        }


        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Unsubscribing from the previous state first stops the outgoing state's events from
            // reaching this wrapper.
            if (_state != null)
                _state.PropertyChanged -= OnStateOnPropertyChanged;

            if (_stateButtons != null)
                _stateButtons.CollectionChanged -= ButtonsCollectionChanged;

            var newState = navigationContext.Parameters["state"];

            // IsNavigationTarget checks that "state" is an IHardwareStatus before this instance is
            // reused.
            _state = (IHardwareStatus) newState;
            _state.PropertyChanged += OnStateOnPropertyChanged;
            // The all-systems-go sub-caption is five emoji, so it gets size 40; every other state
            // gets 18.
            SubStatusFontSize = _state is AllSystemsGoState ? 40 : 18;

            RaisePropertyChanged(nameof(MainStatus));
            RaisePropertyChanged(nameof(SubStatus));

            BuildButtons();

            _stateButtons = _state.Buttons;
            _stateButtons.CollectionChanged += ButtonsCollectionChanged;
        }

        private void OnStateOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // nameof(_state.Buttons) is just "Buttons". When the state replaces its collection,
            // the subscription must move to the new one, or edits to the new collection would go
            // unseen.
            if (args.PropertyName == nameof(_state.Buttons))
            {
                if (_stateButtons != null)
                    _stateButtons.CollectionChanged -= ButtonsCollectionChanged;

                BuildButtons();

                _stateButtons = _state.Buttons;

                _stateButtons.CollectionChanged += ButtonsCollectionChanged;
            }

            // Every state property is forwarded under its own name, so bindings to MainStatus and
            // SubStatus refresh when the state changes them.
            RaisePropertyChanged(args.PropertyName);
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Reuse happens only for the CommunicationsStateContents view name and only when a
            // "state" parameter holds an IHardwareStatus. Every other request gets a new instance.
            if (navigationContext.Uri.OriginalString == nameof(CommunicationsStateContents))
                return navigationContext.Parameters.Any(p =>
                    p.Key == "state" && p.Value is IHardwareStatus);

            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
