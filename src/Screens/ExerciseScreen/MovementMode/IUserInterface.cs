/*
 * Display-facing members of a movement mode: its name and start/end data, visibility flags, the
 * view models it supplies, and a pre-exercise timer.
 */
using System.ComponentModel;
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.MovementMode {
    public interface IUserInterface : INotifyPropertyChanged {
        IStartEndPosition Data { get; }
        string Name { get; }
        bool SpeedVisible { get; }
        bool TripPlannerVisible { get; }
        bool SetupPositionsVisible { get; }
        object SetPositionsViewModel { get; }
        object TripPlannerViewModel { get; }
        int PreExerciseTimer { get; }
    }
}
