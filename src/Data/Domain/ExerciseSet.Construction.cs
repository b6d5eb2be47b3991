/*
 * Defers computing the set's concentric and eccentric inroad strings until they are first read,
 * then caches them.
 */
using System;
using Galroza.Data.Extensions;

namespace Galroza.Data.Domain
{
    public partial class ExerciseSet
    {
        public ExerciseSet()
        {
            _inroads = new Lazy<(string concentricInroad, string eccentricInroad)>(() => this.CalculateInroadsForSet());
        }
    }
}
