/*
 * A user control that spins a refresh icon while its data context, a StatusIconViewModelBase, has
 * ShowRefresh true, and stops it otherwise. It follows data context changes, then subscribes to
 * the view model's PropertyChanged. A new view model, a reload, or a change of ShowRefresh queues
 * PlayOrStopAnimation on the dispatcher. Unloaded drops the handlers and Loaded puts them back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Galroza.Util.Wpf.Extensions;

namespace Galroza.Controls.StatusIcon
{
    public partial class ConvergedStatusIcon : UserControl
    {
        public static readonly DependencyProperty IconPathProperty =
            DependencyProperty.Register(nameof(IconPath), typeof(Style), typeof(ConvergedStatusIcon));

        private StatusIconViewModelBase _viewModel;

        public ConvergedStatusIcon()
        {
            InitializeComponent();

            this.DataContextChanged += OnDataContextChanged;
            this.Loaded += (s, e) =>
            {
                // Removing before adding keeps a single subscription, both on the first Loaded,
                // when the constructor has already subscribed, and on a reload after Unloaded.
                this.DataContextChanged -= OnDataContextChanged;
                this.DataContextChanged += OnDataContextChanged;
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModelPropertyChanged;
                    _viewModel.PropertyChanged += ViewModelPropertyChanged;
                    new Action(PlayOrStopAnimation).RunOnDispatcherAsync(false);
                }
            };
            this.Unloaded += (s, e) => 
            {
                this.DataContextChanged -= OnDataContextChanged;
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModelPropertyChanged;
                }
            };
        }

        public Style IconPath
        {
            get => (Style) GetValue(IconPathProperty);
            set => SetValue(IconPathProperty, value);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is StatusIconViewModelBase newViewModel)
            {
                // Only a StatusIconViewModelBase is taken up; any other context, null included,
                // leaves the previous view model and its subscription as they were.
                _viewModel = newViewModel;
                _viewModel.PropertyChanged += ViewModelPropertyChanged;
                new Action(PlayOrStopAnimation).RunOnDispatcherAsync(false);
            }
        }

        private void ViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_viewModel.ShowRefresh))
            {
                new Action(PlayOrStopAnimation).RunOnDispatcherAsync(false);
            }
        }

        private void PlayOrStopAnimation()
        {
            var sb = (Storyboard) FindResource("RotateRefreshIcon");
            if (_viewModel.ShowRefresh)
            {
                // Starting the storyboard as controllable is what lets sb.Stop(this) halt it
                // later.
                BeginStoryboard(sb, HandoffBehavior.SnapshotAndReplace, true);
            }
            else
            {
                sb.Stop(this);
            }
        }
    }
}
