/*
 * Tracks, from a live stream of graphed points, the peak value of each run ("span") of consecutive
 * points moving in one chosen direction. It shows how far the latest span's peak falls below the
 * highest peak of the whole set. The view model listens to the points collection and walks newly
 * added points from a saved index. A span ends when a point in the opposite direction arrives.
 * Unknown-direction points seen before any direction is known are buffered, then either folded
 * into the first span or dropped. Dispose detaches the collection handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Galroza.Data.GraphTypes;
using Galroza.Util.Exceptions;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.AutomaticInroad {
    public class AutomaticInroadViewModel : BindableBase, System.IDisposable {
        /// <summary>
        /// Shown while fewer than two spans have closed or no peak has been recorded; IsVisible is
        /// false exactly while this value is displayed.
        /// </summary>
        private const string NotReadyYet = "----";
        private ObservableCollection<TimeSpanDataPoint> _points;
        private bool _inASpan;
        /// <summary>
        /// Counts closed spans; only an opposite-direction point ending a span increments it, so
        /// OnStop never does.
        /// </summary>
        private int _numSpans;
        private readonly Direction _direction;
        private int _currentIndex;
        /// <summary>
        /// Unknown-direction points seen before the first directed point; the list is replayed or
        /// cleared only while no direction has been specified.
        /// </summary>
        private readonly System.Collections.Generic.List<TimeSpanDataPoint> _noDirectionPoints = new System.Collections.Generic.List<TimeSpanDataPoint>();
        private bool _directionSpecified;
        private double _allSetMax;
        private double _currentSpanMax;
        private string _displayedMax;
        private TimeSpanDataPoint _point;
        private bool _isVisible;
        private TimeSpanDataPoint? _previousPoint;
        /// <summary>
        /// False until a span's values start rising; points before that only move _previousPoint
        /// and never count toward a peak.
        /// </summary>
        private bool _pastTheInitialFall;
        private Direction _initialDirection;
        private Direction Direction => _direction;
        /// <summary>
        /// The setter moves the CollectionChanged handler from the old collection to the new one,
        /// so only one collection drives updates.
        /// </summary>
        private ObservableCollection<TimeSpanDataPoint> Points {
            get => _points;
            set {
                if (_points != null) {
                    _points.CollectionChanged -= PointsOnCollectionChanged;
                }

                _points = value;
                if (_points != null) {
                    _points.CollectionChanged += PointsOnCollectionChanged;
                }
            }
        }

        public string DisplayedMax {
            get => _displayedMax;
            private set => SetProperty(ref _displayedMax, value);
        }

        public TimeSpanDataPoint Point {
            get => _point;
            private set => SetProperty(ref _point, value);
        }

        /// <summary>
        /// Point holding the current span's peak; it is copied to Point only when a span closes or
        /// OnStop runs.
        /// </summary>
        private TimeSpanDataPoint TempPoint { get; set; }

        public double AllSetMax {
            get => _allSetMax;
            private set => SetProperty(ref _allSetMax, value);
        }

        public Direction InitialDirection {
            get => _initialDirection;
            set => SetProperty(ref _initialDirection, value);
        }

        public bool IsVisible {
            get => _isVisible;
            private set => SetProperty(ref _isVisible, value);
        }

        public AutomaticInroadViewModel(ObservableCollection<TimeSpanDataPoint> points, Direction direction) {
            Points = points;
            _direction = direction;
            _currentIndex = 0;
            // Processes points already in the collection, since the subscription only reports
            // later additions.
            HandlePoints();
        }

        private string BuildDisplayedMax() {
            // The percentage needs at least two closed spans and a nonzero set peak; the zero
            // check also keeps the division below from dividing by zero.
            if (_numSpans < 2 || AllSetMax == 0) {
                return NotReadyYet;
            }

            if (_currentSpanMax >= this.AllSetMax) {
                return "MAX";
            }

            // Example: AllSetMax 200 and span peak 150 give (200 - 150) / 200 * 100 = 25, shown as
            // "25%".
            var percentOff = (AllSetMax - _currentSpanMax) / AllSetMax * 100;
            return string.Format("{0:F0}%", percentOff);
        }

        private void PointsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) {
            switch (args.Action) {
            case NotifyCollectionChangedAction.Add:
                HandlePoints();
                return;
            case NotifyCollectionChangedAction.Reset:
                ResetStateVariables();
                return;
            }

            // Remove, replace and move actions throw, because the saved index assumes points are
            // only appended or the whole collection is cleared.
            throw new ShouldNeverHappenException(
                $"{nameof(AutomaticInroadViewModel)} only handles Add and Reset on the {nameof(Points)} Collection.");
        }

        /// <summary>
        /// Rewinds to an empty set after the collection is cleared; Point, DisplayedMax and
        /// IsVisible keep their last values until the next span closes.
        /// </summary>
        private void ResetStateVariables() {
            _currentIndex = 0;
            _currentSpanMax = 0;
            AllSetMax = 0;
            _inASpan = false;
            _directionSpecified = false;
            _noDirectionPoints.Clear();
            ResetInitialFallVariables();
            _numSpans = 0;
        }

        private void ResetInitialFallVariables() {
            _pastTheInitialFall = false;
            _previousPoint = null;
        }

        private void HandlePoints() {
            var lastPointIndex = Points.Count - 1;
            // Stops before the last point, so the newest point is handled only once another is
            // appended; _currentIndex keeps the position between calls, and an empty collection
            // skips the loop.
            while (_currentIndex < lastPointIndex) {
                var currentPoint = Points[_currentIndex];
                // Unknown points are recorded here but reach a span only through the buffer replay
                // below.
                if (IsDirectionBlank(currentPoint)) {
                    _noDirectionPoints.Add(currentPoint);
                }

                if (IsOurDirection(currentPoint)) {
                    if (!_inASpan) {
                        _inASpan = true;
                        _currentSpanMax = 0;
                        // The set's first directed point is ours, so buffered unknown points are
                        // replayed into this span, in order, before the current point.
                        if (!_directionSpecified) {
                            if (_noDirectionPoints.Count > 0) {
                                foreach (var noDirectionPoint in _noDirectionPoints) {
                                    this.UpdateCurrentSpanValues(noDirectionPoint);
                                }

                                _noDirectionPoints.Clear();
                            }

                            _directionSpecified = true;
                        }
                    }

                    this.UpdateCurrentSpanValues(currentPoint);
                }
                if (IsOppositeDirection(currentPoint)) {
                    // The set's first directed point is opposite, so the buffered unknown points
                    // are treated as part of that movement and discarded.
                    if (!_directionSpecified && _noDirectionPoints.Count > 0) {
                        _directionSpecified = true;
                        _noDirectionPoints.Clear();
                    }

                    // Closing a span publishes its peak and rearms initial-fall detection for the
                    // next span.
                    if (_inASpan) {
                        _numSpans += 1;
                        _inASpan = false;
                        this.UpdateDisplayedProperties();
                        this.ResetInitialFallVariables();
                    }
                }

                _currentIndex += 1;
            }
        }
        
        private void UpdateDisplayedProperties() {
            this.Point = this.TempPoint;
            this.DisplayedMax = this.BuildDisplayedMax();
            this.IsVisible = this.DisplayedMax != NotReadyYet;
        }

        private bool IsOppositeDirection(TimeSpanDataPoint currentPoint) {
            return this.Direction switch {
                Direction.Concentric => currentPoint.Direction == Direction.Eccentric,
                Direction.Eccentric => currentPoint.Direction == Direction.Concentric,
                _ => false
            };
        }

        private void UpdateCurrentSpanValues(TimeSpanDataPoint currentPoint) {
            // Example: values 10, 8, 6, 7, 9 give this trace: 10, 8 and 6 only become
            // _previousPoint; 7 exceeds 6, ends the fall and becomes the peak, then 9 replaces it.
            if (!_pastTheInitialFall) {
                if (_previousPoint != null && currentPoint.Value > _previousPoint.Value.Value) {
                    _pastTheInitialFall = true;
                } else {
                    _previousPoint = currentPoint;
                    return;
                }
            }

            // The comparison is strictly greater, so on equal values the earlier point stays as
            // TempPoint.
            if (currentPoint.Value > this._currentSpanMax) {
                _currentSpanMax = currentPoint.Value;
                this.TempPoint = currentPoint;
            }

            if (currentPoint.Value > this.AllSetMax) {
                AllSetMax = currentPoint.Value;
            }
        }

        private bool IsOurDirection(TimeSpanDataPoint currentPoint) {
            return currentPoint.Direction == this.Direction;
        }

        private static bool IsDirectionBlank(TimeSpanDataPoint point) {
            return point.Direction == Direction.Unknown;
        }

        /// <summary>
        /// Publishes the span still in progress, so the last span can show without an opposite
        /// point; _numSpans is unchanged, so a percentage still needs two closed spans.
        /// </summary>
        public void OnStop() {
            UpdateDisplayedProperties();
        }

        public void Dispose() {
            if (_points != null) {
                _points.CollectionChanged -= PointsOnCollectionChanged;
            }
        }
    }
}
