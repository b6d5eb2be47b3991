/*
 * Pairs one user with the series of that user's last workout for display, raising change
 * notifications so bindings refresh. LastWorkoutDate has no setter, so the LastWorkout setter also
 * raises its notification. It reads "Never" when the collection is empty.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data.Domain;
using Galroza.Services;
using Galroza.Util;

namespace Galroza.Controls.ChooseUser
{
    public class ChooseUserData : BindableBase
    {
        private User _user;
        private ObservableCollection<SummaryScreenSeriesData> _lastWorkout;

        public User User
        {
            get => _user;
            set { _user = value; NotifyPropertyChanged();}
        }

        public ObservableCollection<SummaryScreenSeriesData> LastWorkout
        {
            get => _lastWorkout;
            set 
            { 
                _lastWorkout = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(LastWorkoutDate));
            }
        }

        public string LastWorkoutDate
        {
            // Takes the first series' date, so it relies on the order the view model gives,
            // earliest StartTime first.
            get => (_lastWorkout.Any()) ? _lastWorkout.First().RawExercise.ExerciseDate.ToShortDateString() : "Never";
        }
    }
}
