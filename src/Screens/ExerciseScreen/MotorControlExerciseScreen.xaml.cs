/*
 * Hosts a motor control exercise view model the same way as the plain exercise screen, adding a
 * cancel round trip for the pre-exercise countdown. The view model raises a cancel request, the
 * overlay's countdown is cancelled, and the overlay's cancelled handler reports back to the view
 * model. Loaded and Unloaded dispose the view model and re-run the picture-in-picture fix after a
 * reload, using the same flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galroza.Data.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;

// ReSharper disable RedundantNameQualifier

namespace Galroza.Screens.ExerciseScreen
{
    public partial class MotorControlExerciseScreen : Grid
    {
        private MotorControlExerciseViewModel _viewModel;
        private bool _recentlyUnloaded;

        public MotorControlExerciseScreen(MotorControlExerciseViewModel viewModel)
        {
            InitializeComponent();
            // Runs before Loaded and Unloaded are hooked and while the flag is false, so FixPip
            // runs at construction; a null view model fails on the first event subscription.
            SetViewModel(viewModel);

            Loaded += (sender, args) =>
            {
                if (!_recentlyUnloaded) return;
                _recentlyUnloaded = false;
                FixPip();
            };
            Unloaded += (s, e) =>
            {
                DisposeViewModel();
                _recentlyUnloaded = true;
            };
        }

        /// <summary>
        /// Removes all three subscriptions, including the cancel request, before disposing the view
        /// model.
        /// </summary>
        private void DisposeViewModel()
        {
            if (_viewModel == null) return;

            _viewModel.OnSetStarted -= ViewModelOnOnSetStarted;
            _viewModel.ScrollSetIntoView -= ViewModelScrollSetIntoView;
            _viewModel.PreExerciseCountdownCancelRequested -= ViewModelOnPreExerciseCountdownCancelRequested;
            _viewModel.Dispose();
        }

        private void ViewModelScrollSetIntoView(object sender, ExerciseSetEventArgs e)
        {
            ExerciseSetList.ScrollIntoView(e.Set);
            ExerciseSetList.SelectedItem = e.Set;
        }

        private void ViewModelOnOnSetStarted(object sender, EventArgs eventArgs)
        {
            CounterOverlay.PerformCountdown(_viewModel.Options.MuteSounds);
        }

        private void StartingCounterOverlay_OnGoodToGo(object sender, EventArgs e)
        {
            _viewModel.Start();
        }

        private void CounterOverlay_OnErrorOccurred(object sender, ExceptionRoutedEventArgs e)
        {
            _viewModel.ReportError(new Exception("Error Occurred in 5-4-3-2-1 Overlay", e.ErrorException));
        }

        /// <summary>
        /// Same swap as the plain screen plus the cancel-request event; if the control is currently
        /// unloaded, FixPip is left for the next Loaded.
        /// </summary>
        public void SetViewModel(MotorControlExerciseViewModel viewModel)
        {
            DisposeViewModel();

            _viewModel = viewModel;

            _viewModel.OnSetStarted += ViewModelOnOnSetStarted;
            _viewModel.ScrollSetIntoView += ViewModelScrollSetIntoView;
            _viewModel.PreExerciseCountdownCancelRequested += ViewModelOnPreExerciseCountdownCancelRequested;

            DataContext = _viewModel;

            // If the loaded event did not get a chance to fix the PiP, do it now
            if (!_recentlyUnloaded) FixPip();
        }

        private void FixPip()
        {
            PipContainer.EnforcePrimaryIsLarge();
        }

        private void ViewModelOnPreExerciseCountdownCancelRequested(object sender, EventArgs e)
        {
            // Called as a plain method here, so the sender and arguments are passed as null.
            CounterOverlay.CancelCountdown(null, null);
        }

        private void CounterOverlay_OnCountdownCancelled(object sender, EventArgs e)
        {
            // Completes the round trip begun by the cancel request by notifying the view model.
            _viewModel.PreExerciseCountdownCancelled();
        }
    }
}
