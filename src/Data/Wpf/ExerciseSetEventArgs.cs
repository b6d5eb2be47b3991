/*
 * Event data that carries one ExerciseSet to handlers; the set is fixed at construction.
 */
using System;

using Galroza.Data.Domain;

namespace Galroza.Data.Wpf
{
    public class ExerciseSetEventArgs : EventArgs
    {
        public ExerciseSet Set { get; }

        public ExerciseSetEventArgs(ExerciseSet set)
        {
            Set = set;
        }
    }
}
