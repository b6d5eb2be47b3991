/*
 * Builds the set's updated range of motion from the live data and saves it through the
 * range-of-motion service.
 */
using System.Threading.Tasks;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Automatic
{
    public partial class AutomaticMode : IHookedMovementMode, IUnderstandsComparisons
    {
        private async Task SavePositionToDatabase()
        {
            var rangeOfMotion = ActualData.GetUpdatedRangeOfMotion(_exerciseSet, Parent.RomService.CreateRangeOfMotion);
            await Parent.RomService.SaveRangeOfMotion(rangeOfMotion);
            // The set takes the new range only after the save completes, so a failed save leaves
            // its previous range in place.
            _exerciseSet.RangeOfMotion2 = rangeOfMotion;
        }
    }
}
