/*
 * Builds the set's updated range of motion from the live data and saves it via the range-of-motion
 * service.
 */
using System.Threading.Tasks;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Static
{
    public partial class StaticMode
    {
        private async Task SavePositionToDatabase()
        {
            var rangeOfMotion = ActualData.GetUpdatedRangeOfMotion(_exerciseSet, Parent.RomService.CreateRangeOfMotion);
            await Parent.RomService.SaveRangeOfMotion(rangeOfMotion);
            // The set is updated only after the save has completed without throwing.
            _exerciseSet.RangeOfMotion2 = rangeOfMotion;
        }
    }
}
