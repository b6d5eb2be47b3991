namespace Galroza.Screens.ExerciseScreen.Tutorial
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    using Galroza.Data.Domain;
    using Galroza.Screens.ExerciseScreen.MovementMode;
    using Galroza.Screens.ExerciseScreen.MovementMode.Static;
    using Galroza.Screens.ExerciseScreen.SetPositions;
    using global::Prism.Commands;
    using global::Prism.Mvvm;

    /// <summary>
    ///     View model dealing with the MachineSetupTutorial.  This tutorial is shown for a select
    ///     set of exercises at the beginning of the exercise, first giving instructions for set-up
    ///     (if a tutorial for it exists), before proceeding to give instructions on what weight
    ///     should be loaded, any special notes, etc.
    /// </summary>
    public class MachineSetupTutorialViewModel : BindableBase
    {
        private ICommand _cancelCommand;
        private bool _instructionsVisible;
        private Uri _instructionsAddress;
        private List<Tuple<string, string>> _machineSetup;

        /// <summary>
        ///     Constructor
        /// </summary>
        public MachineSetupTutorialViewModel()
        {
            // The null-conditional lets Cancel run even when nothing has subscribed to Cancelled.
            CancelCommand = new DelegateCommand(() => Cancelled?.Invoke(this, new EventArgs()));
        }

        /// <summary>
        ///     Triggered when the user cancels the tutorial.
        /// </summary>
        public event EventHandler<EventArgs> Cancelled;

        /// <summary>
        ///     Command to call when the user presses the cancel button.
        /// </summary>
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set => SetProperty(ref _cancelCommand, value);
        }

        /// <summary>
        ///     True if instructions should be shown for this exercise
        /// </summary>
        public bool InstructionsVisible
        {
            get => _instructionsVisible;
            set => SetProperty(ref _instructionsVisible, value);
        }
        
        /// <summary>
        ///     The URI to the exercise instructions file, for the given exercise.
        /// </summary>
        public Uri InstructionsAddress
        {
            get => _instructionsAddress;
            set => SetProperty(ref _instructionsAddress, value);
        }

        /// <summary>
        ///     Set-up instructions to include in the box.
        /// </summary>
        public List<Tuple<string, string>> MachineSetup
        {
            get => _machineSetup;
            set => SetProperty(ref _machineSetup, value);
        }

        /// <summary>
        ///     Prepares the view model for showing the window, based on
        ///     the exercise and movement mode.  This will determine whether
        ///     an instructions file exists for the exercise and collect the
        ///     machine set-up instructions.
        /// </summary>
        /// <param name="exercise">The exercise about to be done</param>
        /// <param name="movementMode">The movement mode for the exercise</param>
        internal void PrepareToShowForExercise(ExerciseConfiguration exercise, IMovementMode movementMode)
        {
            // Only StaticMode maps to a mode name. Every other mode, and a null mode, passes null,
            // so DetermineFilename gets no mode-specific name.
            string movementModeName = movementMode == null ? null
                : movementMode is StaticMode ? "Static" : null;

            var filename = SharedSetPositionsLogic.DetermineFilename(exercise, movementModeName);
            // Both branches set the address and the visibility together. A later exercise without
            // a file then clears the previous file rather than leaving it shown.
            if (filename != null)
            {
                InstructionsAddress = new Uri(filename);
                InstructionsVisible = true;
            }
            else
            {
                InstructionsAddress = null;
                InstructionsVisible = false;
            }

            // This throws after the instructions fields are already updated. On throw,
            // MachineSetup keeps the list from the previous call.
            var mc = (exercise.MachineConfiguration ??
                      throw new ArgumentNullException(
                          "exercise.MachineConfiguration cannot be null for setting positions!"));

            // The set-up pairs are copied into a new list, so assigning it always hands
            // SetProperty a new instance and raises the change.
            MachineSetup = mc.MachineSetupDescription.Select(tuple => Tuple.Create(tuple.Item1, tuple.Item2)).ToList();
        }
    }
}
