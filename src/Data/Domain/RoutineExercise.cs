/*
 * Describes one step of a routine; the step counts as done once it is linked to a saved exercise
 * set, and its protocol text is built on each read.
 */
using Galroza.Data.Dao;
using Galroza.Data.Services;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Data.Domain
{
    public class RoutineExercise : IProtocolLine
    {
        public int Index { get; set; }
        public ExerciseType Exercise { get; set; }
        public int ExerciseSetId { get; set; }
        public ProtocolType Protocol { get; set; }
        public int ProtocolParameter { get; set; }
        public string ProtocolLine => DataUtils.BuildProtocolLine(this);
        public bool IsDone => ExerciseSetId != 0;
        public bool IsNew => ExerciseSetId == 0;
    }
}
