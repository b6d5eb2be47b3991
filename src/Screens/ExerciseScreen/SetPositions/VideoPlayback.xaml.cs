/*
 * Code-behind for a video control that plays an instructions clip through InstructionsElement,
 * with one play/pause toggle, 5 s skip buttons and auto-start. Two flags, _isPlaying and
 * _playbackEnded, decide whether a click pauses, resumes or restarts from zero. Each state change
 * also sets the toggle button and starts or stops a 100 ms timer that copies the element's
 * position into the Position property. Becoming visible rewinds and may autoplay, becoming hidden
 * stops playback, and Duration is filled once media opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Galroza.Util.Wpf.Extensions;
using Galroza.UI.Converters;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    public partial class VideoPlayback
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(TimeSpan?), typeof(VideoPlayback), new PropertyMetadata(default(TimeSpan?)));
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(TimeSpan?), typeof(VideoPlayback), new PropertyMetadata(default(TimeSpan?)));
        /// <summary>
        /// Turning instructions off stops the element at once from this property-changed callback.
        /// </summary>
        public static readonly DependencyProperty InstructionsVisibleProperty = DependencyProperty.Register(nameof(InstructionsVisible), typeof(bool), typeof(VideoPlayback), new PropertyMetadata(false, (o, args) =>
        {
            if (!(bool)args.NewValue)
            {
                ((VideoPlayback)o).InstructionsElement.Stop();
            }
        }));
        public static readonly DependencyProperty ShouldAutoplayProperty = DependencyProperty.Register(nameof(ShouldAutoplay), typeof(bool), typeof(VideoPlayback), new PropertyMetadata(false));
        public static readonly DependencyProperty InstructionsAddressProperty = DependencyProperty.Register(nameof(InstructionsAddress), typeof(string), typeof(VideoPlayback), new PropertyMetadata(null));

        private bool _isPlaying;
        private bool _playbackEnded;
        private readonly DispatcherTimer _positionTimer;

        public VideoPlayback()
        {
            InitializeComponent();

            // On becoming visible, the clip rewinds to zero only when instructions are visible,
            // and plays only if ShouldAutoplay is also set. Hiding always goes through StopVideo,
            // which marks playback ended so the next play restarts.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    if (InstructionsVisible)
                    {
                        InstructionsElement.Position = TimeSpan.Zero;
                        if (ShouldAutoplay)
                        {
                            PlayVideo();
                        }
                    }
                }
                else
                {
                    StopVideo();
                }
            };

            // Position is polled ten times a second, and only while playing, since the timer runs
            // from PlayVideo until a pause, stop or end.
            _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
            _positionTimer.Tick += (s, e) =>
            {
                Position = InstructionsElement?.Position;
            };
        }

        private void InstructionsElement_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PerformPlayPause();
        }

        private void PlayPauseRestartButton_OnClick(object sender, RoutedEventArgs e)
        {
            PerformPlayPause();
        }

        /// <summary>
        /// Clicking the video and clicking the button share this toggle, which is driven only by
        /// _isPlaying.
        /// </summary>
        private void PerformPlayPause()
        {
            if (_isPlaying)
            {
                PauseVideo();
            }
            else
            {
                PlayVideo();
            }
        }

        private void PlayVideo()
        {
            // After a stop or a natural end, playing rewinds first, so the clip restarts instead
            // of resuming at the end.
            if (_playbackEnded)
            {
                InstructionsElement.Position = TimeSpan.Zero;
                _playbackEnded = false;
            }

            InstructionsElement.Play();
            PlayPauseRestartButton.ToggleValue = true;
            _isPlaying = true;
            _positionTimer.Start();
        }

        private void StopVideo()
        {
            InstructionsElement.Stop();
            PlayPauseRestartButton.ToggleValue = false;
            _isPlaying = false;
            _playbackEnded = true;
            _positionTimer.Stop();
        }

        /// <summary>
        /// Unlike StopVideo, pausing leaves _playbackEnded alone, so the next play resumes at the
        /// same position.
        /// </summary>
        private void PauseVideo()
        {
            InstructionsElement.Pause();
            PlayPauseRestartButton.ToggleValue = false;
            _isPlaying = false;
            _positionTimer.Stop();
        }

        private void InstructionsElement_OnMediaEnded(object sender, RoutedEventArgs e)
        {
            _isPlaying = false;
            _playbackEnded = true;
            PlayPauseRestartButton.ToggleValue = false;
            _positionTimer.Stop();
        }

        private void FastBackwardButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Floors at zero, e.g. 3.2 s goes to 0; clearing _playbackEnded keeps PlayVideo from
            // rewinding over this new position.
            var currentSeconds = Math.Max(0, InstructionsElement.Position.TotalSeconds - 5);
            InstructionsElement.Position = TimeSpan.FromSeconds(currentSeconds);

            if (_playbackEnded)
            {
                _playbackEnded = false;
            }

            if (!_isPlaying)
            {
                PlayVideo();
            }
        }

        private void FastForwardButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Without a known duration the end cannot be clamped, so the skip is ignored.
            if (!InstructionsElement.NaturalDuration.HasTimeSpan)
            {
                return;
            }

            // Clamps at the clip's end, e.g. 58 s in a 60 s clip goes to 60, not 63.
            var currentSeconds = Math.Min(InstructionsElement.NaturalDuration.TimeSpan.TotalSeconds, InstructionsElement.Position.TotalSeconds + 5);
            InstructionsElement.Position = TimeSpan.FromSeconds(currentSeconds);

            if (!_isPlaying)
            {
                PlayVideo();
            }
        }

        public TimeSpan? Position
        {
            get { return (TimeSpan?)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public TimeSpan? Duration
        {
            get { return (TimeSpan?)GetValue(DurationProperty); }
            set { SetValue(DurationProperty, value); }
        }

        private void InstructionsElement_OnMediaOpened(object sender, RoutedEventArgs e)
        {
            // Duration stays null until the media reports a time span.
            if (InstructionsElement.NaturalDuration.HasTimeSpan)
            {
                Duration = InstructionsElement.NaturalDuration.TimeSpan;
            }
        }

        public bool InstructionsVisible
        {
            get { return (bool)GetValue(InstructionsVisibleProperty); }
            set { SetValue(InstructionsVisibleProperty, value); }
        }

        public bool ShouldAutoplay
        {
            get { return (bool)GetValue(ShouldAutoplayProperty); }
            set { SetValue(ShouldAutoplayProperty, value); }
        }

        public string InstructionsAddress
        {
            get { return (string)GetValue(InstructionsAddressProperty); }
            set { SetValue(InstructionsAddressProperty, value); }
        }
    }
}
