/*
 * Overlays a countdown from NumberOfSeconds down to "GO!", then hides it, building one storyboard
 * for each run. PerformCountdown makes the control visible, builds the storyboard from the current
 * NumberOfSeconds and starts it. At NumberOfSeconds the storyboard turns StartHappened true, and
 * that change callback raises GoodToGo. Half a second later the grid and text collapse. Optional
 * marimba clips play through MediaElements placed in SoundGrid, muted or not by Mute; if a clip
 * fails before the start has happened, the run is torn down, restarted silently and ErrorOccurred
 * is raised. CancelCountdown stops and removes the running storyboard.
 */
using Galroza.Services.FilePaths;
using Galroza.Util.Wpf.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galroza.Screens.ExerciseScreen.Controls
{
    /// <summary>
    /// Interaction logic for StartingCounterOverlay.xaml
    /// </summary>
    public partial class StartingCounterOverlay : UserControl
    {
        /// <summary>
        /// Set by PerformCountdown; CancelCountdown and the media-failure handler act on it, so
        /// they expect a countdown to have been started.
        /// </summary>
        private Storyboard _runningStoryboard;
        /// <summary>
        /// Turns true once StartHappened does, so a media failure after the start no longer
        /// restarts the countdown.
        /// </summary>
        private bool _playedAlready = false;

        public StartingCounterOverlay()
        {
            InitializeComponent();
            // Hidden until PerformCountdown runs.
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public void PerformCountdown(bool removeSound = false)
        {
            Visibility = System.Windows.Visibility.Visible;
            _runningStoryboard = CreateStoryboard(removeSound);
            // Begun as controllable so that Stop and Remove can act on it later; the Completed
            // handler collapses the overlay again once the storyboard ends.
            _runningStoryboard.Begin(this, true);
            _runningStoryboard.Completed += (sender, args) => Visibility = System.Windows.Visibility.Collapsed;
        }

        public event EventHandler GoodToGo;
        public event EventHandler CountdownCancelled;
        public event EventHandler<ExceptionRoutedEventArgs> ErrorOccurred;

        public int NumberOfSeconds
        {
            get => (int)GetValue(NumberOfSecondsProperty);
            set => SetValue(NumberOfSecondsProperty, value);
        }

        private Storyboard CreateStoryboard(bool removeSound = false)
        {
            // Slip lets the other timelines hold back with the media clips when playback lags,
            // keeping the numbers and the sound in step.
            var storyboard = new Storyboard
            {
                SlipBehavior = SlipBehavior.Slip
            };
            var visibilityTimeline = MakeVisibilityTimeline(nameof(StartTimerGrid));
            storyboard.Children.Add(visibilityTimeline);
            // A silent run, as used after a media failure, leaves out the sound clips entirely.
            if (!removeSound)
            {
                foreach (var soundTimeline in MakeCountdownSoundTimelines())
                {
                    storyboard.Children.Add(soundTimeline);
                }
            }
            var counterVisibilityTimeline = MakeVisibilityTimeline(nameof(CountdownText));
            storyboard.Children.Add(counterVisibilityTimeline);
            var textContentStoryboard = MakeTextContentTimeline(nameof(CountdownText));
            storyboard.Children.Add(textContentStoryboard);
            var booleanAnimation = MakeBooleanTimeline(nameof(StartHappened));
            storyboard.Children.Add(booleanAnimation);
            var gridOpacityTimeline = MakeOpacityTimeline(nameof(StartTimerGrid));
            storyboard.Children.Add(gridOpacityTimeline);
            var counterOpacityTimeline = MakeOpacityTimeline(nameof(CountdownText));
            storyboard.Children.Add(counterOpacityTimeline);
            return storyboard;
        }

        /// <summary>
        /// Discrete frames keep opacity at 1 until NumberOfSeconds, then jump to 0 at
        /// NumberOfSeconds + 0.5; for 3 seconds the element shows until 3.5 s.
        /// </summary>
        private DoubleAnimationUsingKeyFrames MakeOpacityTimeline(string elementName)
        {
            var animation = new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds))),
                    new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds + 0.5))),
                }
            };
            Storyboard.SetTargetName(animation, elementName);
            Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
            return animation;
        }

        /// <summary>
        /// With no target name, this animates StartHappened on the element passed to Begin, the
        /// overlay itself; it turns true at the same moment "GO!" appears.
        /// </summary>
        private BooleanAnimationUsingKeyFrames MakeBooleanTimeline(string elementName)
        {
            var animation = new BooleanAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteBooleanKeyFrame(false, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))),
                    new DiscreteBooleanKeyFrame(true, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds)))
                }
            };
            Storyboard.SetTargetProperty(animation, new PropertyPath(elementName));
            return animation;
        }

        /// <summary>
        /// Builds clips that end at NumberOfSeconds. The last clip has no length limit and starts 5
        /// s before the end, and earlier clips fill each preceding 5 s slot, cut 0.25 s short of
        /// the next clip. For 12 seconds this gives a full clip at 7, 4.75 s at 2 and 1.75 s at 0,
        /// and the list is reversed to start order 0, 2, 7.
        /// </summary>
        private List<MediaTimeline> MakeCountdownSoundTimelines()
        {
            // Clears the media elements left from a previous run so they do not pile up in
            // SoundGrid.
            SoundGrid.Children.Clear();
            int number = NumberOfSeconds;
            var out_ = new List<MediaTimeline>
            {
                MakeCountdownSoundTimeline(number - 5)
            };
            number -= 5;
            while (number > 0)
            {
                int beginTime = number >= 5 ? number - 5 : 0;
                out_.Add(
                    MakeCountdownSoundTimeline(beginTime, Math.Min(number, 5) - .25)
                );
                number -= 5;
            }
            out_.Reverse();
            return out_;
        }

        private MediaTimeline MakeCountdownSoundTimeline(int beginSecond, double? duration = null)
        {
            var mediaElement = new MediaElement
            {
                LoadedBehavior = MediaState.Manual
            };
            // On any clip failure the run is torn down. Before the start it restarts without sound
            // and reports the error; after the start it only stops.
            mediaElement.MediaFailed += (sender, args) =>
            {
                _runningStoryboard.Stop(this);
                _runningStoryboard.Remove(this);
                if (!_playedAlready)
                {
                    PerformCountdown(true);
                    ErrorOccurred?.Invoke(this, args);
                }
            };
            // Binding IsMuted to Mute lets muting change while the clips play.
            mediaElement.ApplyBindings(
                new Dictionary<string, BindingBase>
                {
                    {nameof(mediaElement.IsMuted), new Binding {Source = this, Path = new PropertyPath(nameof(Mute))}}
                });
            SoundGrid.Children.Add(mediaElement);
            var mediaTimeline = new MediaTimeline
            {
                BeginTime = TimeSpan.FromSeconds(beginSecond),
                Source = new Uri(new FileInfo(Path.Combine(Paths.ApplicationPath, "Media", "StartMarimba.wav")).FullName, UriKind.Absolute),
            };
            if (duration.HasValue)
            {
                mediaTimeline.Duration = new Duration(TimeSpan.FromSeconds(duration.Value));
            }
            // Targeted by object rather than by name, since the element is created in code and
            // never registered with a name.
            Storyboard.SetTarget(mediaTimeline, mediaElement);
            return mediaTimeline;
        }

        /// <summary>
        /// Visible from the start and collapsed at NumberOfSeconds + 0.5, once "GO!" has shown for
        /// half a second.
        /// </summary>
        private ObjectAnimationUsingKeyFrames MakeVisibilityTimeline(string elementName)
        {
            var visibilityAnimation = new ObjectAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteObjectKeyFrame(Visibility.Visible, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new DiscreteObjectKeyFrame(Visibility.Collapsed,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds + .5)))
                }
            };
            Storyboard.SetTargetName(visibilityAnimation, elementName);
            Storyboard.SetTargetProperty(visibilityAnimation, new PropertyPath(VisibilityProperty));
            return visibilityAnimation;
        }

        private StringAnimationUsingKeyFrames MakeTextContentTimeline(string elementName)
        {
            var textContentAnimation = new StringAnimationUsingKeyFrames();
            // Adds one frame per second counting down; for 3 seconds that is "3" at 0 s, "2" at 1
            // s, "1" at 2 s, then "GO!" at 3 s.
            for (int i = NumberOfSeconds; i > 0; i--)
            {
                textContentAnimation.KeyFrames.Add(
                    new DiscreteStringKeyFrame(i.ToString(), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds - i)))
                );
            }
            textContentAnimation.KeyFrames.Add(
                new DiscreteStringKeyFrame("GO!", KeyTime.FromTimeSpan(TimeSpan.FromSeconds(NumberOfSeconds)))
            );
            Storyboard.SetTargetName(textContentAnimation, elementName);
            Storyboard.SetTargetProperty(textContentAnimation, new PropertyPath(TextBlock.TextProperty));
            return textContentAnimation;
        }


        public static readonly DependencyProperty NumberOfSecondsProperty =
            DependencyProperty.Register(
                "NumberOfSeconds",
                typeof(int),
                typeof(StartingCounterOverlay),
                new PropertyMetadata(0)
            );

        /// <summary>
        /// Only a change to true matters: it marks the start as played and raises GoodToGo with
        /// null event args.
        /// </summary>
        private static void HandleStartHappened(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newVal = (bool) e.NewValue;
            var o = (StartingCounterOverlay) d;
            if (newVal)
            {
                o._playedAlready = true;
                o.GoodToGo?.Invoke(o, null);
            }
        }

        public static readonly DependencyProperty StartHappenedProperty =
            DependencyProperty.Register(
                "StartHappened",
                typeof(bool),
                typeof(StartingCounterOverlay),
                new PropertyMetadata(default(bool), HandleStartHappened)
            );

        public bool StartHappened
        {
            get => (bool) GetValue(StartHappenedProperty);
            set => SetValue(StartHappenedProperty, value);
        }

        public static readonly DependencyProperty MuteProperty =
            DependencyProperty.Register(
                "Mute",
                typeof(bool),
                typeof(StartingCounterOverlay),
                new PropertyMetadata(default(bool))
            );

        public bool Mute
        {
            get => (bool) GetValue(MuteProperty);
            set => SetValue(MuteProperty, value);
        }

        /// <summary>
        /// Removing the storyboard drops its animated values, so the grid and text go back to their
        /// base values. A null sender stops the run silently; any other sender also raises
        /// CountdownCancelled.
        /// </summary>
        public void CancelCountdown(object sender, RoutedEventArgs args)
        {
            _runningStoryboard.Stop(this);
            _runningStoryboard.Remove(this);
            if (sender != null)
            {
                CountdownCancelled?.Invoke(this, new EventArgs());
            }
        }
    }
}
