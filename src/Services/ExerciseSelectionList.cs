/*
 * Wraps the groups of exercises offered for selection. The private constructor means lists are
 * built only through Grouped, which keeps the given groups as they are, or through Ungrouped,
 * which puts all the given exercises into a single unlabelled group.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;

namespace Galroza.Services
{
    public class ExerciseSelectionList
    {
        private ExerciseSelectionList(IEnumerable<ExerciseGroup> groups)
        {
            Groups = groups;
        }

        public static ExerciseSelectionList Grouped(params ExerciseGroup[] groups)
        {
            return new ExerciseSelectionList(groups);
        }

        public static ExerciseSelectionList Ungrouped(params ExerciseType[] exercises)
        {
            var group = new ExerciseGroup(exercises);
            return new ExerciseSelectionList(new[] {group});
        }

        public IEnumerable<ExerciseGroup> Groups { get; }
    }
}
