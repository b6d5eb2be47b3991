/*
 * Holds a set of exercise types shown together, with an optional label that stays null when none
 * is given.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;

namespace Galroza.Services
{
    public class ExerciseGroup
    {
        public ExerciseGroup(IEnumerable<ExerciseType> exercises, string label = null)
        {
            Exercises = exercises;
            Label = label;
        }

        public string Label { get; set; }
        public IEnumerable<ExerciseType> Exercises { get; set; }
    }
}
