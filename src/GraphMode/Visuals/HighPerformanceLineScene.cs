/*
 * Holds the coloured segments of a line and forwards every change to one Changed event. It does
 * this for the thickness, for segments being added to or removed from the list, for any segment's
 * property changes and for any edit to a segment's points. Handlers are attached to each segment
 * as it joins the collection and detached as it leaves. Dispose detaches them all.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Galroza.GraphMode.Visuals
{
    /// <summary>
    /// A line made of coloured segments, drawn by a Direct2DControl; tells its control when anything in it changes
    /// </summary>
    public class HighPerformanceLineScene : IDisposable
    {
        private double _strokeThickness;

        public HighPerformanceLineScene(double strokeThickness)
        {
            _strokeThickness = strokeThickness;
            Segments = new ObservableCollection<ISceneSegment>();
            // Subscribing in the constructor means segments added later are hooked through
            // OnSegmentsChanged.
            Segments.CollectionChanged += OnSegmentsChanged;
        }

        public event EventHandler Changed;

        public double StrokeThickness
        {
            get => _strokeThickness;
            set
            {
                _strokeThickness = value;
                NotifyChanged();
            }
        }

        public ObservableCollection<ISceneSegment> Segments { get; }

        /// <summary>
        /// Old items are unhooked before new ones are hooked, so a segment that is replaced stops
        /// raising changes for this scene.
        /// </summary>
        private void OnSegmentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ISceneSegment segment in e.OldItems)
                {
                    Unhook(segment);
                }
            }

            if (e.NewItems != null)
            {
                foreach (ISceneSegment segment in e.NewItems)
                {
                    segment.PropertyChanged += OnSegmentPropertyChanged;
                    // A segment's own PropertyChanged is not raised for point edits, so its Points
                    // collection is watched separately.
                    segment.Points.CollectionChanged += OnSegmentPointsChanged;
                }
            }

            NotifyChanged();
        }

        private void Unhook(ISceneSegment segment)
        {
            segment.PropertyChanged -= OnSegmentPropertyChanged;
            segment.Points.CollectionChanged -= OnSegmentPointsChanged;
        }

        private void OnSegmentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyChanged();
        }

        private void OnSegmentPointsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyChanged();
        }

        private void NotifyChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Detaches from every segment and from the collection, then drops all Changed subscribers,
        /// so the scene raises nothing afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (var segment in Segments)
            {
                Unhook(segment);
            }

            Segments.CollectionChanged -= OnSegmentsChanged;
            Changed = null;
        }
    }
}
