/*
 * Settings view model for static mode. It exposes the mode data, a command that runs the supplied
 * position-setup action, and a command that adjusts PreExerciseTimer through bounded helpers.
 */
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.Internal;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;
using Galroza.Util;
using Prism.Commands;
using System;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    public class StaticSetupViewModel : BindableBase, ITripPlannerViewModel<StaticModeData>
    {
        private StaticModeData _values;

        public StaticSetupViewModel(StaticModeData values, Action setupPositionsAction)
        {
            Values = values;
            SetupPositionsCommand = new DelegateCommand(setupPositionsAction);

            // The helpers receive the bounds 5 and 60 together with a getter for the current
            // timer. The command's string parameter is passed through to them.
            Func<string, bool> canPressPreExerciseTimer = ViewModelHelpers.MakeBoundedIntTester(() => Values.PreExerciseTimer, 5, 60);
            Action<string> adjustPreExerciseTimer
                = ViewModelHelpers.MakeBoundedIntSetter(() => Values.PreExerciseTimer, (v) =>
                {
                    Values.PreExerciseTimer = v;
                    // Raised after each change so the command re-evaluates whether it can still
                    // execute at the new value.
                    AdjustPreExerciseTimerCommand.RaiseCanExecuteChanged();
                });
            AdjustPreExerciseTimerCommand = new DelegateCommand<string>(adjustPreExerciseTimer, canPressPreExerciseTimer);
        }


        public DelegateCommand SetupPositionsCommand { get; set; }

        public StaticModeData Values
        {
            get { return _values; }
            set { _values = value; NotifyPropertyChanged(); }
        }

        public DelegateCommand<string> AdjustPreExerciseTimerCommand { get; set; }


        /// <summary>
        /// Lets owners refresh both commands' enabled state after changing state outside these
        /// commands.
        /// </summary>
        public void UpdateAllCommands()
        {
            SetupPositionsCommand.RaiseCanExecuteChanged();
            AdjustPreExerciseTimerCommand.RaiseCanExecuteChanged();
        }
    }
}
