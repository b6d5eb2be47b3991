/*
 * Serves as a fixed lookup table of setup data for each exercise on each machine: the machine
 * configuration, start and end position notes, optional pre- and post-exercise positions, an
 * optional timer, a warning, a moving-away message and the force-sign flag. The table is built
 * once, the first time the type is used, and is keyed by the pair of exercise type and machine
 * type. It is read only through Get, which falls back to a bare instance for pairs not in the
 * table. ForceShouldBePositive derives the expected force sign from PositiveIsConcentric.
 */
using Galroza.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galroza.Data.Domain
{
    /// <summary>
    /// Every setter is private, so values can come only from the two constructors and the object
    /// initializers in the table below. Callers outside the class can read an instance but cannot
    /// change it.
    /// </summary>
    public class ExerciseConfiguration
    {
        /// <summary>
        /// Built by the static initializer; ToDictionary throws ArgumentException on a duplicate
        /// (exercise, machine) key, and during static initialization that surfaces as
        /// TypeInitializationException on first use of the class, so each pair may appear only
        /// once. One exercise may appear with different machines, e.g. Row for both Alpha and Omni.
        /// </summary>
        private static readonly Dictionary<(ExerciseType exerciseType, MachineType machineType), ExerciseConfiguration> ExerciseList = new List<ExerciseConfiguration>()
        { 
            new ExerciseConfiguration(ExerciseType.LegPress, MachineType.Alpha, new AlphaConfiguration(), "Knees at 90°. Shins Parallel with Ground", "3 inches short of full leg extension.") { PositiveIsConcentric = false, MovingAwayMessage = "Put Your Feet Down", Warning = "NEVER ALLOW KNEES TO LOCK OUT" },
            new ExerciseConfiguration(ExerciseType.ChestPress, MachineType.Alpha, new AlphaConfiguration(AlphaSeatBackPosition.Upright), "Upper Arm Even with Torso", "Elbows Almost Fully Extended") { PositiveIsConcentric = false },
            new ExerciseConfiguration(ExerciseType.Row, MachineType.Alpha, new AlphaConfiguration(), "Arms Fully Extended to Light Stretch", "Hands Even with or Touching Torso"),
            new ExerciseConfiguration(ExerciseType.CalfRaise, MachineType.Alpha, new AlphaConfiguration(AlphaSeatBackPosition.Upright), "User Feels Slight Stretch in Heels", "Calves Fully Flexed. Toes Pointed Fully Forward.") { PositiveIsConcentric = false, MovingAwayMessage = "Put Your Feet Down" },
            new ExerciseConfiguration(ExerciseType.TorsoFlexion, MachineType.Alpha, new AlphaConfiguration(), "Back Pressed Against Seat. Arms Locked. Heels of Hands Against Handles", "Trunk Fully Rolled Forward and Flexed") { PositiveIsConcentric = false },
            new ExerciseConfiguration(ExerciseType.TorsoExtension, MachineType.Alpha, new AlphaConfiguration(), "Back Pressed Against Seat", "Sitting Up Straight. Arms Locked Out. Proud Chest. Shoulders Back and Down."),

            new ExerciseConfiguration(ExerciseType.Row, MachineType.Omni, new OmniConfiguration(Pulley.PlatformWithRowingAttachment, SeatBackPosition.WhateverIsComfortable, SeatBottomPosition.Flat, CrossArmsPosition.NotUsed, StabilityBarPosition.NotUsed), "Arms Fully Extended into a Slight Stretch", "Hands Even with or Touching Torso") { PreExercisePosition = 25, PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.PullDown, MachineType.Omni, new OmniConfiguration(Pulley.Tower, SeatBackPosition.Reclined, SeatBottomPosition.FlatOrAngledUp, CrossArmsPosition.NotUsed, StabilityBarPosition.NotUsed), "Upper Arm Almost Aligned with Torso. Elbows Near Stomach.", "Elbows Almost Locked Out. User Feels Slight Stretch.") { PreExercisePosition = 25, PostExercisePosition = 10, PreExerciseTimer = 15 },
            new ExerciseConfiguration(ExerciseType.OverheadPress, MachineType.Omni, new OmniConfiguration(Pulley.Chest, SeatBackPosition.Forward, SeatBottomPosition.Flat, CrossArmsPosition.Lower, StabilityBarPosition.NotUsed), "Upper Arms Extend Downward at 45°. Hands Near Shoulders.", "Arms Almost Fully Extended. Hands Close Together.") { PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.DeadLift, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.Reclined, SeatBottomPosition.FoldedDown, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Knees Slightly Bent", "Thighs Roughly Parallel to Ground") { PostExercisePosition = 25, PreExercisePosition = 25 },
            new ExerciseConfiguration(ExerciseType.BicepCurl, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.Reclined, SeatBottomPosition.FoldedDown, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Arms Fully Extended", "Arms Fully Flexed") { PostExercisePosition = 25, PreExercisePosition = 25 },
            new ExerciseConfiguration(ExerciseType.TricepExtension, MachineType.Omni, new OmniConfiguration(Pulley.Tower, SeatBackPosition.Reclined, SeatBottomPosition.FoldedDown, CrossArmsPosition.NotUsed, StabilityBarPosition.NotUsed), "Elbows Flexed. Hands Near Chest.", "Elbows Fully Extended.") { PreExercisePosition = 25, PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.Shrugs, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.NotUsed, SeatBottomPosition.NotUsed, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Shoulders Fully Depressed", "Shoulders Fully Raised") { PreExercisePosition = 25, PostExercisePosition = 25 },

            new ExerciseConfiguration(ExerciseType.CalfRaise, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.NotUsed, SeatBottomPosition.NotUsed, CrossArmsPosition.NotUsed, StabilityBarPosition.Engaged), "Torso Bent Forward. Hands on Stability Bar. Feet Flat. Knees Locked.", "Heels Raised as High as Possible. Calves Fully Flexed.") { PreExercisePosition = 25, PostExercisePosition = 25 },
            new ExerciseConfiguration(ExerciseType.BeltSquat, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.WhateverIsComfortable, SeatBottomPosition.Flat, CrossArmsPosition.NotUsed, StabilityBarPosition.Engaged), "Knees Almost Fully Extended. Slight Bend.", "Degree of Knee Bend Not Less than 90°.") { PreExercisePosition = 25, PostExercisePosition = 25, PostSetPositionsPosition = 25, Warning = "KNEES MUST NOT LOCK OUT DURING MOVEMENT" },
            new ExerciseConfiguration(ExerciseType.RDL, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.Reclined, SeatBottomPosition.FoldedDown, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Knees Slightly Bent", "Torso Parallel to Ground") { PreExercisePosition = 25, PostExercisePosition = 25 },

            new ExerciseConfiguration(ExerciseType.FlatPress, MachineType.Omni, new OmniConfiguration(Pulley.Chest, SeatBackPosition.Forward, SeatBottomPosition.Flat, CrossArmsPosition.Horizontal, StabilityBarPosition.NotUsed), "Elbows even with or slightly behind torso", "Arms almost fully extended. Arms should not lock out. Hands touching.") { PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.InclinePress, MachineType.Omni, new OmniConfiguration(Pulley.Chest, SeatBackPosition.Reclined, SeatBottomPosition.AngledUp, CrossArmsPosition.Lower, StabilityBarPosition.NotUsed), "Elbows Even With or Slightly Behind Torso. Upper Arm Pointed Down From Shoulder at 45°.", "Arms Almost Fully Extended. Arms Should Not Lock Out.") { PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.DeclinePress, MachineType.Omni, new OmniConfiguration(Pulley.Chest, SeatBackPosition.Reclined, SeatBottomPosition.Flat, CrossArmsPosition.Upper, StabilityBarPosition.NotUsed), "Elbows Even With or Slightly Behind Torso. User Will Feel Slight Stretch.", "Arms Almost Fully Extended. Hands Close Together.") { PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.PullOver, MachineType.Omni, new OmniConfiguration(Pulley.Tower, SeatBackPosition.Reclined, SeatBottomPosition.Flat, CrossArmsPosition.NotUsed, StabilityBarPosition.NotUsed), "User is Leaned Back. Elbows Almost Even with Torso. Shoulders Back and Down. Proud Chest.", "Upper Arm Just Past Horizontal. Shoulders Beginning to Come Up and Forward.") { PreExercisePosition = 25 },
            new ExerciseConfiguration(ExerciseType.HighPull, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.NotUsed, SeatBottomPosition.NotUsed, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Arms Almost Fully Extended.", "Hands Even with the Bottom of the Rib Cage") { PreExercisePosition = 25, PostExercisePosition = 25 },
            new ExerciseConfiguration(ExerciseType.PecFly, MachineType.Omni, new OmniConfiguration(Pulley.Chest, SeatBackPosition.Forward, SeatBottomPosition.Flat, CrossArmsPosition.Horizontal, StabilityBarPosition.NotUsed), "Arms Even With or Slightly Behind Torso. User Will Feel Slight Stretch.", "Hands Will Touch") { PostExercisePosition = 10 },
            new ExerciseConfiguration(ExerciseType.HamstringCurl, MachineType.Omni, new OmniConfiguration(Pulley.Platform, SeatBackPosition.Reclined, SeatBottomPosition.FoldedDown, CrossArmsPosition.NotUsed, StabilityBarPosition.PutAway), "Leg is Almost Fully Extended", "Leg Cannot Voluntarily Bend Further") { PreExercisePosition = 25, PostExercisePosition = 25 },

            new ExerciseConfiguration(ExerciseType.PullDown, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.OverheadPress, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.SeatedDip, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.BenchPress, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.BenchRow, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.Squat, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.Shrugs, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.DeadLift, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.TricepExtension, MachineType.Avanti),
            new ExerciseConfiguration(ExerciseType.BicepCurl, MachineType.Avanti),

            new ExerciseConfiguration(ExerciseType.TorsoFlexion, MachineType.Sigma),
            new ExerciseConfiguration(ExerciseType.TorsoExtension, MachineType.Sigma),
            new ExerciseConfiguration(ExerciseType.TorsoRotationLt, MachineType.Sigma),
            new ExerciseConfiguration(ExerciseType.TorsoRotationRt, MachineType.Sigma)
        }.ToDictionary(i => (i.ExerciseType, i.MachineType), i => i);

        /// <summary>
        /// Looks up the pair and falls back to a default instance. Example: (LegPress, Alpha)
        /// returns the shared table entry with PositiveIsConcentric false, while (LegPress, Omni)
        /// is not listed and returns a fresh bare instance.
        /// </summary>
        public static ExerciseConfiguration Get(ExerciseType exerciseType, MachineType machineType)
        {
            // The return value of TryGetValue is ignored; on a miss it leaves configuration null,
            // which the next line relies on.
            ExerciseList.TryGetValue((exerciseType, machineType), out var configuration);
            // The fallback is created anew on every call and never cached, so two misses for the
            // same pair return different objects. Its MachineConfiguration and notes are null, and
            // PositiveIsConcentric stays true.
            return configuration ?? new ExerciseConfiguration(exerciseType, machineType);
        }

        /// <summary>
        /// Defaults to true; entries such as LegPress, ChestPress, CalfRaise and TorsoFlexion on
        /// Alpha override it with false, which flips ForceShouldBePositive.
        /// </summary>
        public bool PositiveIsConcentric { get; private set; } = true;

        /// <summary>
        /// Used for the Avanti and Sigma entries and for the fallback in Get. It leaves
        /// MachineConfiguration, StartPositionNote and EndPositionNote null, so readers of those
        /// properties must handle null.
        /// </summary>
        private ExerciseConfiguration(ExerciseType exerciseType, MachineType machineType)
        {
            ExerciseType = exerciseType;
            MachineType = machineType;
        }

        /// <summary>
        /// Rejects a null machine configuration or null notes with ArgumentNullException, but
        /// accepts empty strings. Because every call in the table runs inside the static
        /// initializer, a null argument there would make the whole type unusable.
        /// </summary>
        private ExerciseConfiguration(ExerciseType exerciseType, MachineType machineType, IMachineConfiguration machineConfiguration, string startPositionNote, string endPositionNote)
        {
            ExerciseType = exerciseType;
            MachineType = machineType;
            MachineConfiguration = machineConfiguration ?? throw new ArgumentNullException(nameof(machineConfiguration), $"{nameof(machineConfiguration)} cannot be null");
            StartPositionNote = startPositionNote ?? throw new ArgumentNullException(nameof(startPositionNote), $"{nameof(startPositionNote)} cannot be null");
            EndPositionNote = endPositionNote ?? throw new ArgumentNullException(nameof(endPositionNote), $"{nameof(endPositionNote)} cannot be null");
        }

        /// <summary>
        /// Null unless an entry sets it; in the table only Alpha LegPress and Omni BeltSquat have a
        /// warning.
        /// </summary>
        public string Warning { get; private set; }

        public MachineType MachineType { get; }

        public ExerciseType ExerciseType { get; }

        public string StartPositionNote { get; }

        public string EndPositionNote { get; }

        public string StaticPositionNote { get; private set; }

        /// <summary>
        /// Null means the entry gives no value. The table sets it only on Omni entries, always to
        /// 25.
        /// </summary>
        public decimal? PreExercisePosition { get; private set; }

        /// <summary>
        /// Null when unset; the table uses 10 or 25, and it stays null for Omni PullOver, for all
        /// Alpha entries and for the bare instances.
        /// </summary>
        public decimal? PostExercisePosition { get; private set; }

        /// <summary>
        /// Set only on the Omni BeltSquat entry, to 25.
        /// </summary>
        public decimal? PostSetPositionsPosition { get; private set; }

        /// <summary>
        /// Set only on the Omni PullDown entry, to 15; null everywhere else.
        /// </summary>
        public int? PreExerciseTimer { get; private set; }

        public IMachineConfiguration MachineConfiguration { get; }

        /// <summary>
        /// Set only for Alpha LegPress and Alpha CalfRaise; null otherwise.
        /// </summary>
        public string MovingAwayMessage { get; private set; }

        /// <summary>
        /// Returns the inverse of PositiveIsConcentric. Example: Alpha LegPress has
        /// PositiveIsConcentric false, so this returns true; Alpha Row keeps the default true, so
        /// this returns false.
        /// </summary>
        public bool ForceShouldBePositive()
        {
            return !PositiveIsConcentric;
        }
    }
}
