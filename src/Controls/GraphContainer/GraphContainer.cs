/*
 * Plots each ColoredExerciseSet in Sets as a line on the Graph taken from the control template,
 * and derives the axis inputs from those sets. Three dictionaries keyed by set hold each set's
 * elapsed time, its Y reference value and its drawn line. AddGraphLine and RemoveGraphLine keep
 * these dictionaries in step, then call UpdateGraphValues, which rebuilds TimeSpans,
 * ImportantYValues, LongestTimeSpan and the label and reruns the graph layout. Every method that
 * touches the graph returns early until OnApplyTemplate has found the Graph, so sets assigned
 * earlier are drawn there instead. IsOutput switches both the plotted points and the Y value from
 * force to output.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.Model;
using Galroza.GraphMode;
using Galroza.GraphMode.Parts;
using Galroza.GraphMode.Strategy;
using Galroza.Model.Wpf;
using Galroza.Services.ForceCell.Util;

namespace Galroza.Controls.GraphContainer
{
    [TemplatePart(Name = "PART_Graph", Type = typeof(Graph))]
    public class GraphContainer : Control
    {
        public static readonly DependencyProperty ImportantYValuesProperty = DependencyProperty.Register(
            nameof(ImportantYValues),
            typeof(ObservableCollection<double>),
            typeof(GraphContainer),
            new PropertyMetadata(null)
        );

        public static readonly DependencyProperty TimeSpansProperty = DependencyProperty.Register(
            nameof(TimeSpans),
            typeof(ObservableCollection<TimeSpan>),
            typeof(GraphContainer),
            new PropertyMetadata(null)
        );

        public static readonly DependencyProperty LongestTimeSpanProperty = DependencyProperty.Register(
            nameof(LongestTimeSpan),
            typeof(TimeSpan),
            typeof(GraphContainer),
            new PropertyMetadata(new TimeSpan())
        );

        public static readonly DependencyProperty SetsProperty = DependencyProperty.Register(
            nameof(Sets),
            typeof(ObservableCollection<ColoredExerciseSet>),
            typeof(GraphContainer),
            new PropertyMetadata(
                null,
                SetsPropertyChanged
            )
        );

        public static readonly DependencyProperty IsOutputProperty = DependencyProperty.Register(
            nameof(IsOutput), typeof(bool), typeof(GraphContainer), new PropertyMetadata(false));

        public static readonly DependencyProperty GraphLabelProperty = DependencyProperty.Register(
            nameof(GraphLabel), typeof(string), typeof(GraphContainer), new PropertyMetadata(null));

        /// <summary>
        /// Makes the control take its default style, and so its template, from the theme entry
        /// keyed by this type.
        /// </summary>
        static GraphContainer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GraphContainer),
                new FrameworkPropertyMetadata(typeof(GraphContainer)));
        }

        static void SetsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            ((GraphContainer)d).OnSetsChanged(
                (ObservableCollection<ColoredExerciseSet>)args.OldValue,
                (ObservableCollection<ColoredExerciseSet>)args.NewValue
                );
        }

        private void UpdateGraphLabel()
        {
            GraphLabel = DetermineGraphLabel();
        }

        /// <summary>
        /// Output graphs are always labelled "Total Output". Otherwise the unit is shown only when
        /// every set is Progressive hardware. An empty Sets passes All and gives "Force (lbs)",
        /// while a null Sets makes the comparison with true fail and gives "Force".
        /// </summary>
        private string DetermineGraphLabel()
        {
            if (IsOutput)
                return "Total Output";

            var allProgressive = Sets?.All(s => s.Set.Set.HardwareRevision == HardwareRevision.Progressive) == true;
            return allProgressive ? "Force (lbs)" : "Force";
        }

        /// <summary>
        /// Lines of the outgoing collection are removed before the incoming one is subscribed and
        /// drawn, so no stale line survives a swap of the whole collection.
        /// </summary>
        private void OnSetsChanged
            (ObservableCollection<ColoredExerciseSet> oldSets, ObservableCollection<ColoredExerciseSet> newSets)
        {
            if (oldSets != null)
            {
                oldSets.CollectionChanged -= SetsCollectionChanged;
                RemoveAllLines();
            }

            if (newSets != null)
            {
                newSets.CollectionChanged += SetsCollectionChanged;

                foreach (var set in newSets)
                {
                    AddGraphLine(set);
                }
            }

            UpdateGraphLabel();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The control cannot plot without a Graph named PART_Graph in its template, so a
            // missing or wrongly typed part throws here.
            Graph = GetTemplateChild("PART_Graph") as Graph ??
                    throw new Exception("CANNOT GET GRAPH!  DIE IN A FUCKING FIRE!");

            // Sets assigned before the template existed were skipped by AddGraphLine because Graph
            // was null; they are drawn now.
            if (Sets != null)
            {
                foreach (var set in Sets)
                {
                    AddGraphLine(set);
                }
            }
        }

        private Graph Graph { get; set; }

        /// <summary>
        /// The three dictionaries always share the same keys: one entry per set currently drawn.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ColoredExerciseSet, TimeSpan> _setToSpans =
            new System.Collections.Generic.Dictionary<ColoredExerciseSet, TimeSpan>();

        private readonly System.Collections.Generic.Dictionary<ColoredExerciseSet, double>
            _setToYValues = new System.Collections.Generic.Dictionary<ColoredExerciseSet, double>();

        private readonly System.Collections.Generic.Dictionary<ColoredExerciseSet, ReadOnlySimplifiedLine>
            _setToLines = new System.Collections.Generic.Dictionary<ColoredExerciseSet, ReadOnlySimplifiedLine>();

        public GraphContainer()
        {
            TimeSpans = new ObservableCollection<TimeSpan>();
            ImportantYValues = new ObservableCollection<double>();
            // Recomputes the axis values once the control is loaded; this does nothing if the
            // template has not supplied a Graph yet.
            Loaded += (s, e) => { UpdateGraphValues(); };
        }

        public string GraphLabel
        {
            get => (string)GetValue(GraphLabelProperty);
            set => SetValue(GraphLabelProperty, value);
        }

        public ObservableCollection<double> ImportantYValues
        {
            get => (ObservableCollection<double>)GetValue(ImportantYValuesProperty);
            set => SetValue(ImportantYValuesProperty, value);
        }

        public ObservableCollection<TimeSpan> TimeSpans
        {
            get => (ObservableCollection<TimeSpan>)GetValue(TimeSpansProperty);
            set => SetValue(TimeSpansProperty, value);
        }

        public TimeSpan LongestTimeSpan
        {
            get => (TimeSpan)GetValue(LongestTimeSpanProperty);
            set => SetValue(LongestTimeSpanProperty, value);
        }

        public bool IsOutput
        {
            get => (bool)GetValue(IsOutputProperty);
            set => SetValue(IsOutputProperty, value);
        }

        public ObservableCollection<ColoredExerciseSet> Sets
        {
            get => (ObservableCollection<ColoredExerciseSet>)GetValue(SetsProperty);
            set => SetValue(SetsProperty, value);
        }

        /// <summary>
        /// Replace removes the old items before adding the new ones. Reset removes every tracked
        /// line without reading the collection.
        /// </summary>
        private void SetsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems.Cast<ColoredExerciseSet>())
                        AddGraphLine(item);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems.Cast<ColoredExerciseSet>())
                        RemoveGraphLine(item);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (var item in e.OldItems.Cast<ColoredExerciseSet>())
                        RemoveGraphLine(item);
                    foreach (var item in e.NewItems.Cast<ColoredExerciseSet>())
                        AddGraphLine(item);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    RemoveAllLines();
                    break;
            }

            if (Sets.Any()) AdjustZValues();
        }

        /// <summary>
        /// Orders lines by exercise date so later sets get higher Z-index values. For example, with
        /// three sets dated in order, the oldest gets 100, then 101 and 102. Every set in Sets must
        /// already have a line, since the lookup indexes _setToLines directly.
        /// </summary>
        private void AdjustZValues()
        {
            if (Graph == null)
            {
                return;
            }

            var index = 100;
            foreach (var kvp in Sets.OrderBy(s => s.Set.Set.ExerciseDate))
            {
                Panel.SetZIndex(_setToLines[kvp], index);
                index++;
            }
        }

        private void RemoveAllLines()
        {
            // The keys are copied first because RemoveGraphLine deletes from the dictionary, and
            // changing a Dictionary while enumerating it throws.
            var setsToRemove = _setToSpans.Keys.ToList();

            foreach (var set in setsToRemove)
            {
                RemoveGraphLine(set);
            }
        }

        private void AddGraphLine(ColoredExerciseSet set)
        {
            if (Graph == null)
            {
                return;
            }

            // Output mode builds points with ProtocolNumberCrunching.MakeNextOutputPoint; force
            // mode uses the default conversion of the detailed data.
            var data = IsOutput
                ? set.Set.Set.DetailedData.ToTimeSpanDataPoints(ProtocolNumberCrunching.MakeNextOutputPoint)
                : set.Set.Set.DetailedData.ToTimeSpanDataPoints();
            
            var line = new ReadOnlySimplifiedLine
            {
                Stroke = set.BrushPair.BackgroundBrush,
                DataPoints = data,
                StrokeThickness = 1.5
            };

            // The binding replaces the initial Stroke and tracks the set's BrushPair, so assigning
            // a new pair to the set recolors the line without re-adding it.
            line.SetBinding(ReadOnlySimplifiedLine.StrokeProperty,
                new Binding($"{nameof(set.BrushPair)}.{nameof(BrushPair.BackgroundBrush)}") { Source = set });

            _setToSpans[set] = set.Set.Set.ElapsedTime;
            // This is the set's Y reference value: its Output in output mode, its MaxLoad
            // otherwise.
            _setToYValues[set] = IsOutput ? (double)set.Set.Set.Output : set.Set.Set.MaxLoad;
            _setToLines[set] = line;

            Graph.Parts.Add(line);
            UpdateGraphValues();
        }

        private void RemoveGraphLine(ColoredExerciseSet set)
        {
            if (Graph == null)
            {
                return;
            }

            _setToSpans.Remove(set);
            _setToYValues.Remove(set);

            // The set must have been drawn; an unknown set makes this indexer throw
            // KeyNotFoundException.
            var lineToRemove = _setToLines[set];

            // Clearing the binding detaches the line from the set's property changes before the
            // line is dropped.
            BindingOperations.ClearBinding(lineToRemove, ReadOnlySimplifiedLine.StrokeProperty);

            Graph.Parts.Remove(lineToRemove);
            _setToLines.Remove(set);
            UpdateGraphValues();
        }

        private void UpdateGraphValues()
        {
            if (Graph == null)
            {
                return;
            }

            // With no sets drawn, a single one-minute span is used so the horizontal range is
            // never empty.
            var dataSpans = _setToSpans.Values.Any()
                ? (System.Collections.Generic.IEnumerable<TimeSpan>)_setToSpans.Values
                : new[] { TimeSpan.FromMinutes(1) };

            // New collections are assigned rather than the old ones edited, so the dependency
            // properties change and bindings to them update.
            TimeSpans = new ObservableCollection<TimeSpan>(dataSpans);
            ImportantYValues = new ObservableCollection<double>(_setToYValues.Values);

            // TimeSpans has at least one entry here, so this is the longest span. For example,
            // spans of 30 s and 45 s give 45 s, and no sets give one minute.
            LongestTimeSpan = TimeSpans.Any()
                ? TimeSpans.Max()
                : TimeSpan.FromMinutes(1);

            // Fresh strategy objects are assigned on every update, before the graph recomputes its
            // vertical and horizontal layout.
            Graph.WidthStrategy = new PostExerciseWidthStrategy();

            Graph.ScrollingStrategy = new PostExerciseScrollingStrategy();

            Graph.UpdateVertical();
            Graph.UpdateHorizontal();
            UpdateGraphLabel();
        }
    }
}
