/*
 * Actions of one exercise screen state: start, finish, cancel, go back or next, apply itself, and
 * report whether differences are visible.
 */
namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress {
    public interface IExerciseState {
        void StartExercise();
        void FinishExercise();
        void CancelExercise();
        void GoBack();
        void GoNext();
        void ApplyState();
        bool AreDifferencesVisible();
    }
}
