/*
 * Contract for an exercise protocol. It covers an adjustable parameter with computed values and
 * their colors, a display table, and force and output graph parts. It also has hooks called as a
 * set is selected, started, graphed, cancelled and saved. Finally, it compares a set with the
 * previous one and computes a post-workout time span.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Screens.ExerciseScreen.Protocol {
    public interface IProtocol : IDisposable, IAdjustProtocolParameter, INotifyPropertyChanged {
        int ParameterValue { get; set; }
        ObservableCollection<DisplayTableRow> DisplayTable { get; }
        void OnPreviousSetChanged(ExerciseSet set);
        bool IsSetBetter();
        ProtocolType Type { get; }
        string GoalValueString { get; }
        void OnSelected();
        void OnSetStarted();
        void OnCancel();
        string ComputedParameter { get; }
        bool ComputedParameterVisible { get; }
        string ComputedHelperValue { get; }
        bool ComputedHelperValueVisible { get; }
        Color ComputedHelperValueBackgroundColor { get; }
        Color ComputedHelperValueForegroundColor { get; }
        Brush ComputedParameterBrush { get; }
        /// <summary>
        /// Receives each graphed point along with the collection it was added to.
        /// </summary>
        void OnPointGraphed(TimeSpanDataPoint point, System.Collections.Generic.IEnumerable<TimeSpanDataPoint> collectionAddedTo);
        TimeSpan CalculatePostWorkoutTimeSpan();
        ObservableCollection<GraphPartBase> ForceGraphParts { get; }
        ObservableCollection<GraphPartBase> OutputGraphParts { get; }
        string ComputedHelperValueLabel { get; }
        void OnSave(ExerciseSet exerciseSet);
        void UpdateParameterFromSet(ExerciseSet set);
    }
}
