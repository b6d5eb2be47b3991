using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Util.Extensions;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Used for Range of motion when the application is demoing. Uses storage shared with the rest of the demo mode app.
    /// </summary>
    public class DemoModeRangeOfMotion2DataService : IRangeOfMotionDataService
    {
        private readonly DemoMode.DemoModeDataStorage _storage;
       
        public DemoModeRangeOfMotion2DataService(DemoMode.DemoModeDataStorage storage)
        {
            _storage = storage;
        }

        /// <inheritdoc/>
        public List<RangeOfMotion2> GetRangesThatMatchRange(IWorksWithRangeOfMotion2 set, RangeType rangeType, decimal startPosition, decimal endPosition)
        {
            // Only exercise and range type are compared. The set's user and machine play no part
            // in demo mode.
            return _storage.RangesOfMotion.FindAll(r => r.Exercise == set.Exercise && r.RangeType == rangeType.Description() && PositionsMatch(r, startPosition, endPosition));
        }

        /// <summary>
        /// Returns true if the given start and end positions match closely to the start and end range positions.
        /// Note that the start and end can match if they are switched (i.e. start matches endrange and end matches start range)
        /// </summary>
        private static bool PositionsMatch(RangeOfMotion2 range, decimal startPosition, decimal endPosition)
        {
            bool PositionIsCloseEnough(decimal position, decimal rangePosition)
            {
                // The tolerance is inclusive ±0.05. For example, position 1.00 matches stored
                // positions from 0.95 through 1.05.
                return rangePosition >= position - .05M && rangePosition <= position + .05M;
            }

            // The second branch accepts a reversed range. For example, start 2.0 and end 1.0 match
            // a stored start of 1.0 and end of 2.0.
            return (PositionIsCloseEnough(startPosition, range.StartPosition) && PositionIsCloseEnough(endPosition, range.EndPosition)) ||
                   (PositionIsCloseEnough(startPosition, range.EndPosition) && PositionIsCloseEnough(endPosition, range.StartPosition));
        }

        /// <inheritdoc/>
        public Task SaveRangeOfMotion(RangeOfMotion2 rangeOfMotion)
        {
            // Remove any previous saved ranges
            var previousRangeOfMotion = GetRangeOfMotion(rangeOfMotion.Exercise, (RangeType) Enum.Parse(typeof(RangeType), rangeOfMotion.RangeType));
            // Only the first match is removed, so there is one range per exercise and type only
            // while every save goes through here.
            if (previousRangeOfMotion != null)
            {
                _storage.RangesOfMotion.Remove(previousRangeOfMotion);
            }

            _storage.RangesOfMotion.Add(rangeOfMotion);
            // Storage is in memory, so the returned task is already complete.
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public List<RangeOfMotion2> GetRangesOfMotion(IWorksWithRangeOfMotion2 set, RangeType rangeType)
        {
            return _storage.RangesOfMotion.FindAll(r => r.Exercise == set.Exercise && r.RangeType == rangeType.Description());
        }

        /// <inheritdoc/>
        public RangeOfMotion2 CreateRangeOfMotion(IWorksWithRangeOfMotion2 machineDataHolder, RangeType rangeType, decimal startPosition, decimal endPosition, DateTime dateCreated)
        {
            // CloudId and User stay unset, because demo ranges live only in the shared demo
            // storage.
            return new RangeOfMotion2
            {
                Exercise = machineDataHolder.Exercise,
                RangeType = rangeType.Description(),
                StartPosition = startPosition,
                EndPosition = endPosition,
                DateCreated = dateCreated,
                MachineGuid = machineDataHolder.MachineGuid,
                LocationId = machineDataHolder.LocationId,
                Confirmed = true
            };
        }

        private RangeOfMotion2 GetRangeOfMotion(ExerciseType exerciseType, RangeType rangeType)
        {
            return _storage.RangesOfMotion.FirstOrDefault(r => r.Exercise == exerciseType && r.RangeType == rangeType.Description());
        }
    }
}
