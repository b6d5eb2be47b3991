/*
 * Builds media file paths for the set-positions screens from exercise and machine type names.
 */
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Model;
using Galroza.Services.FilePaths;
using System.IO;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    class SharedSetPositionsLogic
    {
        internal static string BuildMachineImagePath(ExerciseConfiguration exercise)
        {
            return Path.Combine(Paths.ApplicationPath, "Media", "MachineImages", exercise.MachineType.FullName() + ".png");
        }

        /// <summary>
        /// The file name is the exercise name and machine name, plus the mode when one is given.
        /// For example, mode "Static" gives "&lt;exercise&gt; - &lt;machine&gt; - Static.mp4". The
        /// writable folder is checked before the application folder, and null is returned when
        /// neither file exists.
        /// </summary>
        internal static string DetermineFilename(ExerciseConfiguration exercise, string movementModeType = null)
        {
            var notSeatedFilename = exercise.ExerciseType.Name() + " - " + exercise.MachineType.FullName();

            string filename =
                movementModeType != null ? notSeatedFilename + " - " + movementModeType + ".mp4" : notSeatedFilename + ".mp4";

            var filepath = Path.Combine(Paths.WritablePath, "Media", "ExerciseInstructions", filename);

            if (File.Exists(filepath))
            {
                return filepath;
            }

            filepath = Path.Combine(Paths.ApplicationPath, "Media", "ExerciseInstructions", filename);

            if (File.Exists(filepath))
            {
                return filepath;
            }

            return null;
        }

    }
}
