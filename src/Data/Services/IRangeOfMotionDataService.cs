/*
 * Finds, creates and saves ranges of motion keyed by the location, machine and exercise that an
 * IWorksWithRangeOfMotion2 supplies, filtered by RangeType. RomCreatorFunc has the same signature
 * as CreateRangeOfMotion, so that method can be passed wherever the delegate is expected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Data.Domain;

namespace Galroza.Data.Services
{
    public delegate RangeOfMotion2 RomCreatorFunc(IWorksWithRangeOfMotion2 machineDataHolder, RangeType rangeType, decimal startPosition,
                                                  decimal endPosition, System.DateTime dateCreated);
    
    public interface IRangeOfMotionDataService
    {
        List<RangeOfMotion2> GetRangesThatMatchRange(IWorksWithRangeOfMotion2 set, RangeType rangeType, decimal startPosition, decimal endPosition);
        Task SaveRangeOfMotion(RangeOfMotion2 rangeOfMotion);
        List<RangeOfMotion2> GetRangesOfMotion(IWorksWithRangeOfMotion2 set, RangeType rangeType);
        RangeOfMotion2 CreateRangeOfMotion(IWorksWithRangeOfMotion2 machineDataHolder, RangeType rangeType, decimal startPosition,
                                           decimal endPosition, System.DateTime dateCreated);
    }
}
