/*
 * Tests how movement modes are chosen and how they write themselves into a set.
 * ScreenWithoutDevices satisfies IMovementModeCompatible with null devices and services, no stored
 * ranges and a fixed 0 to 40 range, so a mode can be built with no hardware attached.
 * MovementModeFactory is expected to map a label to a mode or to null. It should also choose from
 * a set's own RepScheme before falling back to a previous set's. Each mode is expected to record
 * its RepScheme and ShortRepScheme in the set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.GameController;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class MovementModeTests
    {
        private class ScreenWithoutDevices : IMovementModeCompatible
        {
            /// <summary>
            /// Records each protocol type passed to SetProtocol, in order.
            /// </summary>
            public List<ProtocolType> ProtocolsSet { get; } = new List<ProtocolType>();
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public void SetProtocol(ProtocolType type) => ProtocolsSet.Add(type);
            public IMovementMode MovementMode => null;
            public IProtocol Protocol => null;
            public bool StartVisible => true;
            public MotorControllerValues MotorControllerValues { get; } = new MotorControllerValues();
            public IEventStreamAccumulatorControl Accumulator => null;
            public Action<string, Exception> NotifyExceptionAction => null;
            /// <summary>
            /// Fixed machine constraints from 0 to 40, so modes have a range to work within.
            /// </summary>
            public RangeOfMotion MachineConstraints { get; } = new RangeOfMotion(0, 40);
            public IControllerWrapperEvents ControllerEvents => null;
            public IRangeOfMotionDataService RomService => null;
            public bool ProtocolTableVisible { set { } }
            public IExerciseState ExerciseState => null;
            public bool IsntSummaryState() => true;
            public void UpdateChecklist() { }
            public Task CheckIfCanStart() => Task.CompletedTask;
            public IMotorControllerState MotorControllerState => null;
            public MotorHandler MotorHandler => null;
            public IPositionSource PositionSource => null;
            /// <summary>
            /// No stored ranges exist, and no matching ranges are returned for any positions.
            /// </summary>
            public bool HasExistingRanges(RangeType rangeType) => false;
            public IReadOnlyList<RangeOfMotion2> MatchingRanges(RangeType rangeType, decimal startPosition, decimal endPosition) => Array.Empty<RangeOfMotion2>();
            public void HideMovingBox() { }
        }

        [Fact]
        public void TheSavedRepSchemeOfASetPicksItsMovementMode()
        {
            var factory = new MovementModeFactory(new ScreenWithoutDevices());
            var manualSet = new ExerciseSet { RepScheme = "Manual" };
            var staticSet = new ExerciseSet { RepScheme = "StaticModeData" };

            // ManualMode.ModeLabel and the literal "Static" both name modes. An unknown label such
            // as "Sideways" is expected to give null rather than throw.
            Assert.IsType<ManualMode>(factory.CreateMovementMode(ManualMode.ModeLabel));
            Assert.IsType<StaticMode>(factory.CreateMovementMode("Static"));
            Assert.Null(factory.CreateMovementMode("Sideways"));

            // The first set carries the StaticModeData scheme, so it decides. The empty set has no
            // scheme, so the factory is expected to fall back to the second argument's Manual
            // scheme.
            var fromOwnScheme = factory.GetMovementMode(staticSet, manualSet);
            var fromPreviousSet = factory.GetMovementMode(new ExerciseSet(), manualSet);
            Assert.IsType<StaticMode>(fromOwnScheme);
            Assert.IsType<ManualMode>(fromPreviousSet);
        }

        [Fact]
        public void EachModeSavesItsRepSchemeIntoTheSet()
        {
            var screen = new ScreenWithoutDevices();
            var set = new ExerciseSet();

            // The same set is reused, so the static mode's save must overwrite what the manual
            // mode wrote. Manual leaves no serialized data and its short name equals its scheme,
            // while static stores "StaticModeData" with the short name "Static".
            new ManualMode(screen).SaveDataToSet(set);
            Assert.Equal("Manual", set.RepScheme);
            Assert.Null(set.SerializedRepSchemeData);
            Assert.Equal("Manual", set.ShortRepScheme);

            new StaticMode(screen).SaveDataToSet(set);
            Assert.Equal("StaticModeData", set.RepScheme);
            Assert.Equal("Static", set.ShortRepScheme);
        }
    }
}
