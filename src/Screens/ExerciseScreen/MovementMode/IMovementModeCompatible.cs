/*
 * Services a parent exercise view model offers to movement modes. These include motor controller
 * values, state and handler, the event stream accumulator, controller events, range-of-motion data
 * and machine constraints, the exercise state and position source, and checklist and start checks.
 * Through IProtocolSetupCompatible, modes can also read the protocol and set it by type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.GameController;
using Galroza.Util.Abstractions;

namespace Galroza.Screens.ExerciseScreen.MovementMode {
    public interface IMovementModeCompatible : IProtocolSetupCompatible {
        bool StartVisible { get; }
        MotorControllerValues MotorControllerValues { get; }
        IEventStreamAccumulatorControl Accumulator { get; }
        Action<string, Exception> NotifyExceptionAction { get; }
        RangeOfMotion MachineConstraints { get; }
        IControllerWrapperEvents ControllerEvents { get; }
        IRangeOfMotionDataService RomService { get; }
        /// <summary>
        /// Write-only: a mode can show or hide the protocol table but cannot read it back here.
        /// </summary>
        bool ProtocolTableVisible { set; }
        IExerciseState ExerciseState { get; }
        bool IsntSummaryState();
        void UpdateChecklist();
        Task CheckIfCanStart();
        IMotorControllerState MotorControllerState { get; }
        MotorHandler MotorHandler { get; }
        IPositionSource PositionSource { get; }
        bool HasExistingRanges(RangeType rangeType);
        /// <summary>
        /// Returns the ranges of a given type that match a start and end position.
        /// </summary>
        IReadOnlyList<RangeOfMotion2> MatchingRanges(RangeType rangeType, decimal startPosition, decimal endPosition);
        void HideMovingBox();
    }
}
