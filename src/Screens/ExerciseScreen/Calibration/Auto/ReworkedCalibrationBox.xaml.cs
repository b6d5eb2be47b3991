/*
 * Code-behind for a calibration panel that runs a countdown whenever its CalibrationViewModel
 * raises ShowCalibrationCountdown. The countdown animates three seconds of text, optionally plays
 * a start sound alongside it, and then calls FinishCalibration. The view model comes from
 * DataContext, and its event handlers move from the old view model to the new one whenever
 * DataContext changes. Taring text changes are copied straight into TaringText, the same element
 * the countdown animates. If the sound fails, the countdown restarts silently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Services.FilePaths;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Calibration.Auto {
    public partial class ReworkedCalibrationBox {
        private CalibrationViewModel _viewModel;

        public static readonly DependencyProperty MetronomeViewModelProperty = DependencyProperty.Register(
            "MetronomeViewModel", typeof(ViewModel.Metronome.MetronomeViewModel), typeof(ReworkedCalibrationBox), new PropertyMetadata(default(ViewModel.Metronome.MetronomeViewModel)));
        
        public static readonly DependencyProperty MuteProperty = DependencyProperty.Register(
            "Mute", typeof(bool), typeof(ReworkedCalibrationBox), new PropertyMetadata(default(bool)));

        public ViewModel.Metronome.MetronomeViewModel MetronomeViewModel {
            get { return (ViewModel.Metronome.MetronomeViewModel) GetValue(MetronomeViewModelProperty); }
            set { SetValue(MetronomeViewModelProperty, value); }
        }

        public bool Mute {
            get { return (bool) GetValue(MuteProperty); }
            set { SetValue(MuteProperty, value); }
        }

        public ReworkedCalibrationBox() {
            InitializeComponent();
            // Unhooks the previous view model first, so a replaced DataContext no longer drives
            // this control; the cast throws if DataContext holds another type.
            DataContextChanged += (sender, args) => {
                if (_viewModel != null) {
                    _viewModel.ShowCalibrationCountdown -= ViewModelOnShowCalibrationCountdown;
                    _viewModel.TaringStep.PropertyChanged -= TaringStepOnPropertyChanged;
                }

                _viewModel = (CalibrationViewModel) DataContext;
                if (_viewModel != null) {
                    _viewModel.ShowCalibrationCountdown += ViewModelOnShowCalibrationCountdown;
                    _viewModel.TaringStep.PropertyChanged += TaringStepOnPropertyChanged;
                }
            };
        }

        private void TaringStepOnPropertyChanged(object o, PropertyChangedEventArgs args) {
            // nameof yields just "Text", so only a change to the taring step's Text property is
            // copied.
            if (args.PropertyName == nameof(CalibrationViewModel.TaringStep.Text)) {
                TaringText.Text = _viewModel.TaringStep.Text;
            }
        }

        private void ViewModelOnShowCalibrationCountdown(object o, EventArgs args) {
            PerformCountdown(Mute);
        }

        void PerformCountdown(bool mute) {
            var board = CreateStoryboard(mute);
            // The null check covers a DataContext that was cleared before the countdown finished.
            board.Completed += (sender, args) => {
                _viewModel?.FinishCalibration();
            };
            // A controllable begin is needed for the Stop and Remove calls made in the media
            // failure handler.
            board.Begin(this, true);
        }

        private Storyboard CreateStoryboard(bool mute) {
            var board = new Storyboard() {
                SlipBehavior = SlipBehavior.Slip
            };
            var text = CreateTextTimeline();
            board.Children.Add(text);
            // A muted countdown gets no media timeline at all, which is also how the failure retry
            // avoids playing sound again.
            if (!mute) {
                var media = CreateSoundTimeline(board, 0, 2.75);
                board.Children.Add(media);
            }

            return board;
        }

        StringAnimationUsingKeyFrames CreateTextTimeline() {
            var anim = new StringAnimationUsingKeyFrames();
            // Frames at 0, 1 and 2 seconds read "Calibrating in 3...", "in 2..." and "in 1...";
            // for example i = 3 gives KeyTime 3 - 3 = 0.
            for (var i = 3; i > 0; i--) {
                anim.KeyFrames.Add(
                    new DiscreteStringKeyFrame(
                        $"Calibrating in {i}...",
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3 - i))
                    )
                );
            }

            anim.KeyFrames.Add(
                new DiscreteStringKeyFrame(
                    "Calibrating",
                    KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3))
                ));

            Storyboard.SetTargetName(anim, nameof(TaringText));
            // nameof resolves to "Text", so the animation targets the Text property of TaringText.
            Storyboard.SetTargetProperty(anim, new PropertyPath(nameof(TestRepChecklistItem.Text)));

            return anim;
        }

        private MediaTimeline CreateSoundTimeline(Storyboard board, int beginSecond, double? duration) {
            // Removes the element from any earlier countdown, so the grid holds a single
            // MediaElement.
            SoundGrid.Children.Clear();
            var media = new MediaElement() {
                LoadedBehavior = MediaState.Manual
            };
            // On a media error the whole storyboard is stopped and removed, then rerun with mute
            // forced to true, so the retry has no sound to fail on.
            media.MediaFailed += (sender, args) => {
                board.Stop(this);
                board.Remove(this);
                PerformCountdown(true);
            };
            // Binding IsMuted to Mute lets a change to Mute silence the sound while it plays.
            media.ApplyBindings(new Dictionary<string, BindingBase> {
                {
                    nameof(MediaElement.IsMuted),
                    new Binding() {
                        Source = this,
                        Path = new PropertyPath(nameof(Mute))
                    }
                }
            });
            SoundGrid.Children.Add(media);
            // The sound file is resolved under a Media folder below the application path.
            var src = new FileInfo(System.IO.Path.Combine(Paths.ApplicationPath, "Media", "StartMarimba.wav"));
            var timeline = new MediaTimeline() {
                BeginTime = TimeSpan.FromSeconds(beginSecond),
                Source = new Uri(src.FullName, UriKind.Absolute)
            };
            // With the 2.75 seconds passed in by CreateStoryboard, the sound stops before the
            // text's final frame at 3 seconds.
            if (duration != null) {
                timeline.Duration = new Duration(TimeSpan.FromSeconds(duration.Value));
            }

            Storyboard.SetTarget(timeline, media);
            return timeline;
        }
    }
}
