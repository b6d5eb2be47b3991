/*
 * Contract for the exercise screen view model. It covers navigation and set saving, the graph
 * point collections and graph parameters, the active protocol, and the concentric and eccentric
 * AutomaticInroadViewModel instances. It also exposes before, during and after states and
 * index-based setters for graph max and cumulative output. Many flags are write-only, so callers
 * can set them but not read them back through this interface.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Media;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Screens.ExerciseScreen.AutomaticInroad;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Screens.ExerciseScreen.ViewModel {
    public interface IExerciseViewModel : INotifyPropertyChanged {
        void GoBackWhileSavingCurrentSet();
        void TransitionNext();
        Task SaveExerciseSetDetails();
        void PlayAfterSetSound();
        GraphParameters GraphParams { get; }
        /// <summary>
        /// Write-only visibility and capability flags run through CanAddExercise and
        /// ForceCanBeVisible.
        /// </summary>
        bool AdjustParameterVisible { set; }
        bool BackVisible { set; }
        bool CanGoBack { get; }
        bool StartVisible { set; }
        bool StopVisible { set; }
        bool FinishVisible { set; }
        bool CancelVisible { set; }
        bool CanEndRoutine { set; }
        bool ResetCanBeVisible { set; }
        bool AdjustSpeedVisible { set; }
        bool ToggleMaxSubsetVisible { set; }
        bool ProtocolTableVisible { set; }
        bool CanAddExercise { set; }
        bool ForceCanBeVisible { set; }
        ExerciseValues SetValues { get; }
        IExerciseState DuringState { get; }
        ExerciseSet LastApplesToApplesExerciseSet { get; }
        IExerciseState AfterState { get; }
        IExerciseState BeforeState { get; }
        IExerciseMetrics ExerciseMetrics { get; }
        bool CanGoNext { get; }
        ObservableCollection<TimeSpanDataPoint> OutputGraphPoints { get; }
        IExerciseState ExerciseState { get; }
        ObservableCollection<TimeSpanDataPoint> GhostCarOutputPoints { get; }
        ObservableCollection<TimeSpanDataPoint> GhostCarForcePoints { get; }
        ObservableCollection<double> GraphMax { get; }
        IProtocol Protocol { get; }
        AutomaticInroadViewModel ConcentricInroadViewModel { get; }
        AutomaticInroadViewModel EccentricInroadViewModel { get; }
        ExerciseSet ExerciseSet { get; }
        void UpdateResetVisible();
        /// <summary>
        /// Lets outside code raise PropertyChanged for a property named by string.
        /// </summary>
        void RaisePropertyChanged(string propertyName);
        void UpdateDifferenceVisible();
        void SetExerciseState(IExerciseState newState);
        void GoBackWithoutSavingCurrentSet();
        /// <summary>
        /// Writes a value at an index, the same shape as SetCumulativeOutput below.
        /// </summary>
        void SetGraphMax(int index, double value);
        void ExerciseSetStarted();
        void SetupProtocolFromSummary();
        void SetCumulativeOutput(int index, double value);
        bool IsntSummaryState();
        void PlaySound(SoundPlayer player);
        void OnStop();
        void OnCancel();
    }
}
