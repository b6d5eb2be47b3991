/*
 * Immutable description of a set of reps over one range of motion: a list of per-rep
 * speed-and-wait parameters, and whether the first movement is in the positive direction.
 */
using System.Collections.Generic;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.Scx11
{
    public class IndividualRepSequence
    {
        public RangeOfMotion RangeOfMotion { get; }
        public List<RepSpeedWaitParams> RepsToDo { get; }
        public bool StartWithPositive { get; }

        public IndividualRepSequence(RangeOfMotion rangeOfMotion, List<RepSpeedWaitParams> repsToDo, bool startWithPositive)
        {
            RangeOfMotion = rangeOfMotion;
            RepsToDo = repsToDo;
            StartWithPositive = startWithPositive;
        }
    }
}
