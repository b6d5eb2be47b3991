/*
 * Maps each ExerciseType to a display name through a lookup table filled once in the static
 * constructor, with Name() as the only way to read it. Several enum values share one label:
 * machine-specific variants such as RowOnHorizontal or DeadLiftOnVertical, and the left and right
 * torso rotations, show the same text as their base exercise. Because of this, a name cannot be
 * mapped back to a single type. ExerciseType.None reads as "All". Any value missing from the table
 * gets a generic fallback name rather than an exception.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;

namespace Galroza.Data.Extensions
{
    public static class ExerciseTypeExtensions
    {
        /// <summary>
        /// Keys must be unique, but values may repeat. Listing one ExerciseType twice in the
        /// initializer would throw during static initialization and make the whole class unusable.
        /// </summary>
        private static readonly Dictionary<ExerciseType, string> ExerciseNames;

        static ExerciseTypeExtensions()
        {
            ExerciseNames = new Dictionary<ExerciseType, string>
            {
                {ExerciseType.None, "All"},

                {ExerciseType.LegPress, "Leg Press"},
                {ExerciseType.ChestPress, "Chest Press"},
                {ExerciseType.Row, "Row"},
                {ExerciseType.PullDown, "Pull Down"},
                {ExerciseType.OverheadPress, "Overhead Press"},
                {ExerciseType.SeatedDip, "Seated Dip"},
                {ExerciseType.BenchPress, "Bench Press"},
                {ExerciseType.BenchRow, "Bench Row"},
                {ExerciseType.Squat, "Squat"},
                {ExerciseType.DeadLift, "Dead Lift"},
                {ExerciseType.BicepCurl, "Biceps Curl"},
                {ExerciseType.TricepExtension, "Triceps Pressdown"},
                {ExerciseType.Shrugs, "Shrugs"},
                {ExerciseType.CalfRaise, "Calf Raise"},
                {ExerciseType.TorsoFlexion, "Torso Flexion"},
                {ExerciseType.TorsoExtension, "Torso Extension"},
                {ExerciseType.TorsoRotationLt, "Torso Rotation"},
                {ExerciseType.TorsoRotationRt, "Torso Rotation"},
                {ExerciseType.BeltSquat, "Belt Squat"},
                {ExerciseType.RDL, "Romanian Dead Lift"},
                {ExerciseType.FullRomRow, "Full ROM Row"},
                {ExerciseType.BentOverRow, "Bent Over Row"},
                {ExerciseType.FlatPress, "Horizontal Press"},
                {ExerciseType.FullRomPress, "Full ROM Press"},
                {ExerciseType.InclinePress, "Incline Press"},
                {ExerciseType.DeclinePress, "Decline Press"},
                {ExerciseType.Dip, "Dip"},
                {ExerciseType.TricepPushDown, "Tricep Push Down"},
                {ExerciseType.LateralRaise, "Lateral Raise"},
                {ExerciseType.FrontRaise, "Front Raise"},
                {ExerciseType.PullOver, "Pull Over"},
                {ExerciseType.RowOnHorizontal, "Row"},
                {ExerciseType.CalfRaiseOnHorizontal, "Calf Raise"},
                {ExerciseType.TorsoFlexionOnHorizontal, "Torso Flexion" },
                {ExerciseType.ShrugsOnVertical, "Shrugs"},
                {ExerciseType.TorsoExtensionOnCore, "Torso Extension"},
                {ExerciseType.TorsoFlexionOnCore, "Torso Flexion"},
                {ExerciseType.DeadLiftOnVertical, "Dead Lift"},
                {ExerciseType.OverheadPressOnVertical, "Overhead Press"},
                {ExerciseType.PullDownOnVertical, "Pull Down"},
                {ExerciseType.HighPull, "High Pull"},
                {ExerciseType.PecFly, "Pec Fly" },
                {ExerciseType.HamstringCurl, "Hamstring Curl" },
            };
        }

        public static string Name(this ExerciseType exerciseType)
        {
            // This guard covers enum members missing from the table. Without it, the indexer would
            // throw KeyNotFoundException for such a value.
            if (!ExerciseNames.ContainsKey(exerciseType))
            {
                return "Awesome Exercise";
            }

            return ExerciseNames[exerciseType];
        }
    }
}
