/*
 * Holds the foreground/background brush pairs that graph lines are colored from. Brushes is the
 * settable input, filled from XAML content or from code. ActualBrushes is the list readers should
 * use: it follows Brushes, and falls back to a built-in set of four pairs whenever Brushes is
 * null. Each time Brushes is replaced, the change handler moves the CollectionChanged subscription
 * from the old collection to the new one and resyncs ActualBrushes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Converters;
using System.Windows.Markup;
using System.Windows.Media;
using Galroza.Model.Wpf;

namespace Galroza.Controls.GraphContainer
{
    public struct BrushPair
    {
        public Brush ForegroundBrush { get; }

        public Brush BackgroundBrush { get; }

        /// <summary>
        /// Arguments run background first and foreground second, the reverse of the property order
        /// above.
        /// </summary>
        public BrushPair(Brush backgroundBrush, Brush foregroundBrush)
        {
            BackgroundBrush = backgroundBrush;
            ForegroundBrush = foregroundBrush;
        }
    }

    /// <summary>
    /// Child elements written inside a BrushPool in XAML go into the Brushes collection.
    /// </summary>
    [ContentProperty("Brushes")]
    public class BrushPool : DependencyObject
    {
        public static readonly DependencyProperty BrushesProperty = DependencyProperty.Register(
            nameof(Brushes),
            typeof(ObservableCollection<BrushPair>),
            typeof(BrushPool),
            new PropertyMetadata(
                null,
                (o, args) =>
                {
                    var brushPool = (BrushPool)o;
                    brushPool.OnBrushesChanged(
                        (ObservableCollection<BrushPair>)args.OldValue,
                        (ObservableCollection<BrushPair>)args.NewValue
                    );
                }
            )
        );

        public static readonly Brush LightBrush = GalrozaColors.GalrozaWhite;
        public static readonly Brush DarkBrush = GalrozaColors.GalrozaBlack;

        public static readonly DependencyProperty ActualBrushesProperty = DependencyProperty.Register(
            nameof(ActualBrushes),
            typeof(IReadOnlyList<BrushPair>),
            typeof(BrushPool),
            new PropertyMetadata(null)
        );

        public IReadOnlyList<BrushPair> ActualBrushes
        {
            get => (IReadOnlyList<BrushPair>)GetValue(ActualBrushesProperty);
            set => SetValue(ActualBrushesProperty, value);
        }

        private readonly ObservableCollection<BrushPair> _defaultBrushes;

        /// <summary>
        /// Unsubscribing the old collection stops later edits to a discarded collection from
        /// overwriting ActualBrushes.
        /// </summary>
        private void OnBrushesChanged(ObservableCollection<BrushPair> oldValue, ObservableCollection<BrushPair> newValue)
        {
            if (oldValue != null)
                oldValue.CollectionChanged -= OnBrushCollectionChanged;
            if (newValue != null)
            {
                newValue.CollectionChanged += OnBrushCollectionChanged;
                SyncBrushes(newValue);
            }
            else SyncBrushes(_defaultBrushes);
        }

        private void OnBrushCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            SyncBrushes((ObservableCollection<BrushPair>)sender);

        /// <summary>
        /// ActualBrushes is given the collection reference itself, so readers hold the same
        /// instance that raised the change.
        /// </summary>
        private void SyncBrushes(ObservableCollection<BrushPair> collection) => ActualBrushes = collection;

        public ObservableCollection<BrushPair> Brushes
        {
            get => (ObservableCollection<BrushPair>)GetValue(BrushesProperty);
            set => SetValue(BrushesProperty, value);
        }

        public BrushPool()
        {
            // At this point _defaultBrushes is still null, but the new collection is non-null, so
            // the change handler takes its non-null branch and ActualBrushes briefly points at
            // this empty collection.
            Brushes = new ObservableCollection<BrushPair>();

            // Dark backgrounds get the light foreground, and the yellow background gets the dark
            // foreground.
            _defaultBrushes = new ObservableCollection<BrushPair>
            {
                new BrushPair(GalrozaColors.GalrozaBlack, LightBrush),
                new BrushPair(GalrozaColors.GalrozaRed, LightBrush),
                new BrushPair(GalrozaColors.GalrozaPurple, LightBrush),
                new BrushPair(GalrozaColors.GalrozaYellow, DarkBrush),
            };
            _defaultBrushes.CollectionChanged += OnBrushCollectionChanged;

            // Overrides the empty list set above, so a fresh pool exposes the four defaults until
            // Brushes is replaced or edited.
            SyncBrushes(_defaultBrushes);
        }
    }
}
