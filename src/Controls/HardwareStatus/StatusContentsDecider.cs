/*
 * Decides what the hardware-status details region shows, based on the statuses of a set of icon
 * view models. Status changes from all icons are merged, throttled to 20 ms and handled on the
 * dispatcher. The icons are then checked in priority order: Error first, then Warning or
 * Connecting, then Idle, and finally every icon Ok or Warning, which shows an AllSystemsGoState.
 * The first matching icon's WhereToNavigateTo pair (view name and parameters) drives navigation,
 * and icon clicks navigate the same way. DetailsVisible tracks whether the region has any active
 * view.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Threading;
using Galroza.Controls.StatusIcon;
using Galroza.Infrastructure;
using Prism.Commands;
using Prism.Regions;

namespace Galroza.Controls.HardwareStatus
{
    public class StatusContentsDecider : StatusIconViewModelBase
    {
        private bool _detailsVisible;

        private IStatusIconViewModel[] IconViews { get; }

        private IRegionManager RegionManager { get; }

        public StatusContentsDecider(IStatusIconViewModel[] iconViews, IRegionManager regionManager)
        {
            IconViews = iconViews;
            RegionManager = regionManager;

            // A click navigates straight to that icon's own target, regardless of the priority
            // order.
            foreach (var iconView in IconViews) iconView.Clicked += IconViewOnClicked;

            var observables = iconViews
                .Select(view => Observable.FromEventPattern<PropertyChangedEventArgs>(view, "PropertyChanged"))
                .Merge()
                .Where(evt => evt.EventArgs.PropertyName == nameof(IStatusIconViewModel.Status));

            observables
                .Throttle(TimeSpan.FromMilliseconds(20))
                .ObserveOnDispatcher()
                .Subscribe(args => { DecideOnViewContents(); });

            ToggleVisibilityCommand = new DelegateCommand(() =>
            {
                // Passing false keeps the decision from setting visibility, so the flip below
                // decides it alone. Otherwise an Error would first force the panel visible and the
                // flip would then hide it.
                DecideOnViewContents(false);
                IsVisible = !IsVisible;
            });

            // Makes the initial decision, so the contents match the icons before any change
            // arrives.
            DecideOnViewContents();

            // Executing the shared close command hides the panel but leaves the region's views as
            // they are.
            ApplicationCommands.CloseStatusCommand.RegisterCommand(new DelegateCommand(() => { IsVisible = false; }));

            RegionManager.Regions[RegionNames.HardwareStatusDetailsRegion].ActiveViews.CollectionChanged += (s, e) =>
            {
                HandleRegionVisibility();
            };

            HandleRegionVisibility();
        }

        private void HandleRegionVisibility()
        {
            // The region counts as showing details while at least one view is active. When
            // HideContents deactivates the last one, this becomes false.
            DetailsVisible = RegionManager.Regions[RegionNames.HardwareStatusDetailsRegion].ActiveViews.Any();
        }

        public bool DetailsVisible
        {
            get => _detailsVisible;
            private set => SetProperty(ref _detailsVisible, value);
        }

        private void IconViewOnClicked(object sender, EventArgs e)
        {
            var iconViewModel = (IStatusIconViewModel) sender;
            Navigate(iconViewModel.WhereToNavigateTo.Item1, iconViewModel.WhereToNavigateTo.Item2);
        }

        private void DecideOnViewContents(bool updateVisibility = true)
        {
            // With no icons, contents and flags stay unchanged.
            if (!IconViews.Any()) return;

            var firstError = IconViews.FirstOrDefault(i => i.Status == IconStatus.Error);

            if (firstError != null)
            {
                Navigate(firstError.WhereToNavigateTo.Item1, firstError.WhereToNavigateTo.Item2);

                if (updateVisibility)
                    IsVisible = true;

                // ShowWarning is left as it was on the error path.
                ShowRefresh = true;
                return;
            }

            var firstWarning = IconViews.FirstOrDefault(i => i.Status == IconStatus.Warning || i.Status == IconStatus.Connecting);

            if (firstWarning != null)
            {
                Navigate(firstWarning.WhereToNavigateTo.Item1, firstWarning.WhereToNavigateTo.Item2);

                if (updateVisibility)
                    IsVisible = true;

                ShowWarning = true;
                ShowRefresh = false;
                return;
            }

            // Idle is treated like Warning or Connecting: the panel shows and the warning flag is
            // set.
            var firstIdle = IconViews.FirstOrDefault(i => i.Status == IconStatus.Idle);

            if (firstIdle != null)
            {
                Navigate(firstIdle.WhereToNavigateTo.Item1, firstIdle.WhereToNavigateTo.Item2);

                if (updateVisibility)
                    IsVisible = true;

                ShowWarning = true;
                ShowRefresh = false;
                return;
            }

            // By this point no icon is Error, Warning, Connecting or Idle, so this holds only when
            // every icon is Ok. Any other status leaves the contents unchanged.
            if (IconViews.All(i => i.Status == IconStatus.Ok || i.Status == IconStatus.Warning))
            {
                // A new AllSystemsGoState is built each time, so every all-clear draws a fresh set
                // of emoji.
                var allGoParameters = new NavigationParameters {{"state", new AllSystemsGoState()}};

                Navigate(nameof(CommunicationsStateContents), allGoParameters);
                ShowWarning = false;
                ShowRefresh = false;

                if (updateVisibility)
                    IsVisible = false;
            }
        }

        private void Navigate(string target, NavigationParameters navigationParameters)
        {
            // An empty or null target hides the current details instead of navigating.
            if (string.IsNullOrEmpty(target))
            {
                HideContents();
                return;
            }

            // Dispatcher.CurrentDispatcher belongs to the calling thread, so Invoke runs the
            // request synchronously on that same thread.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                RegionManager.RequestNavigate(RegionNames.HardwareStatusDetailsRegion, target, HandleNavigationResult,
                    navigationParameters);
            });
        }

        private void HideContents()
        {
            // Only the first active view is deactivated.
            var firstActiveView = RegionManager.Regions[RegionNames.HardwareStatusDetailsRegion].ActiveViews
                .FirstOrDefault();

            if (firstActiveView != null)
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    RegionManager.Regions[RegionNames.HardwareStatusDetailsRegion].Deactivate(firstActiveView);
                });
        }

        private void HandleNavigationResult(NavigationResult obj)
        {
            // An all-systems-go navigation deactivates the view at once. The change to the active
            // views then sets DetailsVisible false if no other view is active.
            if (obj.Context.Parameters["state"] is AllSystemsGoState)
                HideContents();
        }
    }
}
