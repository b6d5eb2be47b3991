/*
 * Holds the bindable layout settings for graph mode: the visible time span, column counts for a
 * main and a small graph, the column where current time is drawn, padding columns, and scrolling
 * and width strategies for primary and secondary graphs. It also holds the peaks/valleys and
 * rep-point highlight settings. Each property goes through Prism's SetProperty, which raises
 * PropertyChanged only when the new value differs from the stored one, so bound views react only
 * to real changes. The class stores values and derives nothing from them.
 */
using System;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Strategy;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    /// <summary>
    ///     Used solely for graph mode
    /// </summary>
    /// <remarks>Includes time span to display on x-axis, # of columns, column to position x-axis at, etc.</remarks>
    public class GraphParameters : BindableBase
    {
        /// <summary>
        /// The highlight flags start as false, and InitialDirection starts as the default value of
        /// Direction.
        /// </summary>
        private bool _concentricHighlightsVisible;
        private bool _eccentricHighlightsVisible;
        private Direction _initialDirection;

        /// <summary>
        /// By default the graph shows a 30-second span over six columns, with the current-time
        /// marker at column 4. The small-graph and padding values start at zero until a caller
        /// assigns them.
        /// </summary>
        private TimeSpan _timeSpan = TimeSpan.FromSeconds(30);
        private int _numColumns = 6;
        private int _currentTimeColumn = 4;
        private int _numPaddingColumns = 0;
        private int _numColumnsSmall = 0;
        private int _currentTimeColumnSmall = 0;
        private int _numPaddingColumnsSmall = 0;

        /// <summary>
        /// The strategies have no default and stay null until they are assigned; nothing in this
        /// class supplies a fallback.
        /// </summary>
        private IScrollingStrategy _scrollingStrategy;
        private IWidthStrategy _widthStrategy;
        /// <summary>
        /// The peaks/valleys column and time span start at 0 and TimeSpan.Zero until they are
        /// assigned.
        /// </summary>
        private int _peaksValleysLargeCurrentColumn;
        private TimeSpan _peaksValleysLargeTimeSpan;
        private IWidthStrategy _secondaryWidthStrategy;
        private IScrollingStrategy _secondaryScrollingStrategy;

        public TimeSpan TimeSpan
        {
            get => _timeSpan;
            set => SetProperty(ref _timeSpan, value);
        }

        public int NumColumns
        {
            get => _numColumns;
            set => SetProperty(ref _numColumns, value);
        }

        public int NumColumnsSmall
        {
            get => _numColumnsSmall;
            set => SetProperty(ref _numColumnsSmall, value);
        }

        public int CurrentTimeColumn
        {
            get => _currentTimeColumn;
            // CurrentTimeColumn is not checked against NumColumns. Column 4 with 6 columns is the
            // default pairing, but nothing here stops an index outside the column count.
            set => SetProperty(ref _currentTimeColumn, value);
        }

        public int CurrentTimeColumnSmall
        {
            get => _currentTimeColumnSmall;
            set => SetProperty(ref _currentTimeColumnSmall, value);
        }

        public int NumPaddingColumns
        {
            get => _numPaddingColumns;
            set => SetProperty(ref _numPaddingColumns, value);
        }

        public int NumPaddingColumnsSmall
        {
            get => _numPaddingColumnsSmall;
            set => SetProperty(ref _numPaddingColumnsSmall, value);
        }

        public IScrollingStrategy ScrollingStrategy
        {
            get => _scrollingStrategy;
            set => SetProperty(ref _scrollingStrategy, value);
        }

        public IScrollingStrategy SecondaryScrollingStrategy
        {
            get => _secondaryScrollingStrategy;
            set => SetProperty(ref _secondaryScrollingStrategy, value);
        }

        public IWidthStrategy WidthStrategy
        {
            get => _widthStrategy;
            set => SetProperty(ref _widthStrategy, value);
        }
        
        public IWidthStrategy SecondaryWidthStrategy
        {
            get => _secondaryWidthStrategy;
            set => SetProperty(ref _secondaryWidthStrategy, value);
        }

        /// <summary>
        /// Only used for peaks/valleys mode; we need to override second-level graph until the second level is shown
        /// </summary>
        public int PeaksValleysLargeCurrentColumn 
        {
            get => _peaksValleysLargeCurrentColumn;
            set => SetProperty(ref _peaksValleysLargeCurrentColumn, value);
        }

        /// <summary>
        /// Used only for peaks/valleys mode
        /// </summary>
        public TimeSpan PeaksValleysLargeTimeSpan 
        {
            get => _peaksValleysLargeTimeSpan;
            set => SetProperty(ref _peaksValleysLargeTimeSpan, value);
        }

        /// <summary>
        /// Used for RepPoints the first time we use RangeOfMotion
        /// </summary>
        public bool ConcentricHighlightsVisible
        {
            get => _concentricHighlightsVisible;
            set => SetProperty(ref _concentricHighlightsVisible, value);
        }

        /// <summary>
        /// Used for RepPoints the first time we use RangeOfMotion
        /// </summary>
        public bool EccentricHighlightsVisible
        {
            get => _eccentricHighlightsVisible;
            set => SetProperty(ref _eccentricHighlightsVisible, value);
        }

        /// <summary>
        /// Used for RepPoints the first time we use RangeOfMotion
        /// </summary>
        public Direction InitialDirection
        {
            get => _initialDirection;
            set => SetProperty(ref _initialDirection, value);
        }
    }
}
