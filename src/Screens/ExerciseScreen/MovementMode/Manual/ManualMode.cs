/*
 * Runs a movement mode that keeps no positions and moves the motor on no set event, so it is ready
 * at once and saves only its scheme name "Manual". InitDeviceRelatedValues picks the protocol and
 * replaces the GameControllerHandler with one built from the parent's motor controller state,
 * controller events and machine constraints. It then refreshes bindings, hides the moving box and
 * shows the protocol table before an exercise. Parse and SaveDataToSet share the "Manual" name,
 * and ShouldShowComparisonDialog flags sets saved under any other scheme.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.Model;
using Galroza.Util.Extensions;
using ExerciseConfiguration = Galroza.Data.Domain.ExerciseConfiguration;


namespace Galroza.Screens.ExerciseScreen.MovementMode.Manual
{
    public class ManualMode : IMovementMode, IUnderstandsComparisons
    {
        public const string ModeLabel = "Manual";

        private GameControllerHandler _controllerHandler;

        private IMovementModeCompatible Parent { get; }

        /// <summary>
        /// The fallback in InitDeviceRelatedValues checks the parent's protocol against this list.
        /// </summary>
        public IReadOnlyList<ProtocolType> ProtocolsAllowed { get; } = new ObservableCollection<ProtocolType>{ ProtocolType.Manual, ProtocolType.EnduranceRF, ProtocolType.PoundsOnDisplay};

        public string Name { get; } = "Manual";

        internal ManualMode(IMovementModeCompatible parent)
        {
            this.Parent = parent;
            this.Data = new ManualData();
            this.NotifyPropertyChanged(nameof(Data));
        }
        
        private void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IStartEndPosition Data { get; }
        public bool TripPlannerVisible { get; }

        public bool SpeedVisible { get; } = true;
        public bool SetupPositionsVisible { get; }
        public object TripPlannerViewModel { get; } = new MarkerManualModeViewModel();
        public object SetPositionsViewModel { get; }
        public int PreExerciseTimer { get; } = 5;

        /// <summary>
        /// The comparison is exact string equality, so "manual" or any other name yields null.
        /// </summary>
        internal static IMovementMode Parse(string schemeName, IMovementModeCompatible parentViewModel)
        {
            if (schemeName != "Manual")
            {
                return null;
            }

            return new ManualMode(parentViewModel);
        }

        /// <summary>
        /// Nothing needs restoring for this mode, so any data left from another scheme is cleared.
        /// </summary>
        public void SaveDataToSet(ExerciseSet set)
        {
            set.RepScheme = "Manual";
            set.SerializedRepSchemeData = null;
        }

        public bool IsReady()
        {
            return true;
        }

        public bool TareInsteadOfCalibrate { get; } = true;

        public Task InitDeviceRelatedValues(ExerciseSet exerciseSet, bool useProtocolFromSet = false)
        {
            // A set's protocol is applied even if it is not in ProtocolsAllowed. Otherwise the
            // current protocol is kept when allowed: EnduranceRF stays, while Static is replaced
            // by Manual.
            if (useProtocolFromSet)
                this.Parent.SetProtocol(exerciseSet.Protocol);
            else if (!ProtocolsAllowed.Contains(this.Parent.Protocol.Type))
                this.Parent.SetProtocol(ProtocolType.Manual);

            // The handler from an earlier call is disposed and disabled before the new one is
            // made, so repeated calls leave just the newest handler enabled.
            this._controllerHandler?.Dispose();
            if(this._controllerHandler != null)
                this._controllerHandler.Enabled = false;

            this._controllerHandler = new GameControllerHandler(
                this.Parent.MotorControllerState,
                this.Parent.ControllerEvents,
                this.Parent.MachineConstraints.ToStartEndPositionCompatible())
            {
                Enabled = true,
            };

            // These values are constant here, and the events only refresh bound views.
            this.NotifyPropertyChanged(nameof(this.SpeedVisible));
            this.NotifyPropertyChanged(nameof(this.SetupPositionsVisible));
            this.Parent.HideMovingBox();

            // In any other exercise state, the table's visibility is left as it is.
            if (this.Parent.ExerciseState is BeforeExerciseState)
            {
                this.Parent.ProtocolTableVisible = true;
            }
            return Task.CompletedTask;
        }

        public void AddChecklistItems(Checklist checklist)
        {
            // No Additional Checklist items needed
        }

        public void EstopStatusChanged(EstopStatus newStatus)
        {
            // Do Nothing, since Manual Mode has no dialogs
        }

        public void Dispose()
        {
            this._controllerHandler?.Dispose();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets with a null scheme, and sets saved in manual mode, never prompt. A set saved as
        /// "StaticModeData" does.
        /// </summary>
        public bool ShouldShowComparisonDialog(ExerciseSet set) =>
            set != null && set.RepScheme != null && set.RepScheme != "Manual";

        public void OnSetStarted()
        {
            this.Parent.Accumulator.StartAccumulating();
        }
    }
}
