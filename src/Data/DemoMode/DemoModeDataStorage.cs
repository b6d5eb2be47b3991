using System.Collections.Generic;
using Galroza.Data.Domain;

namespace Galroza.Data.DemoMode
{
    /// <summary>
    /// In-memory data shared by the demo mode services; nothing in it reaches the database.
    /// </summary>
    public class DemoModeDataStorage
    {
        /// <summary>
        /// The lists are get-only and created once. Callers change their contents but cannot
        /// replace them.
        /// </summary>
        public List<RangeOfMotion2> RangesOfMotion { get; } = new List<RangeOfMotion2>();

        public List<ExerciseSet> ExerciseSets { get; } = new List<ExerciseSet>();

        public List<StoredRoutine> StoredRoutines { get; } = new List<StoredRoutine>();
    }
}
