/*
 * Copies a RangeOfMotion's start and end positions into a new RomHolder, giving an
 * IStartEndPosition that raises change notifications when later changed.
 */
using Galroza.Data.Domain;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    public static class RangeOfMotionExtensions
    {
        public static IStartEndPosition ToStartEndPositionCompatible(this RangeOfMotion rom)
        {
            return new RomHolder
            {
                StartPosition = rom.StartPosition,
                EndPosition = rom.EndPosition
            };
        }
    }
}
