/*
 * Converts a local RangeOfMotion2 into an upload body. DateSynced becomes lastOnlineUpdate,
 * DateCreated becomes lastLocalUpdate, and the exercise is sent as its slug. User and record ids
 * are left out because the request path carries them.
 */
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Converter;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public static class Extensions
    {
        public static RequestBody ToRequestBody(this RangeOfMotion2 rom)
        {
            return new RequestBody
            {
                StartPosition = rom.StartPosition,
                EndPosition = rom.EndPosition,
                LastOnlineUpdate = rom.DateSynced,
                LastLocalUpdate = rom.DateCreated,
                RangeType = rom.RangeType,
                ExerciseType = rom.Exercise.ToSlug(),
                MachineGuid = rom.MachineGuid,
                LocationId = rom.LocationId,
            };
        }
    }
}
