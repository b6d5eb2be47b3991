/*
 * Creates range-of-motion cloud requests that all share the initializer this service was built
 * with.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;
using Google.Apis.Discovery;
using Google.Apis.Services;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public class RangeOfMotionService : BaseDataSyncService
    {
        public override string Name { get; } = "rom";

        public RangeOfMotionService(Initializer initializer) : base(initializer)
        {
        }

        public PutRangeOfMotionRequest PutRangeOfMotion(RangeOfMotion2 rangeOfMotion)
        {
            // The RangeOfMotion setter already sets UserCloudId, and it is set again here to the
            // same value.
            return new PutRangeOfMotionRequest(this)
            {
                RangeOfMotion = rangeOfMotion,
                UserCloudId = rangeOfMotion.User.CloudId,
                CloudId = rangeOfMotion.CloudId
            };
        }

        public GetRangeOfMotionListRequest GetRangesOfMotion(User user, DateTime timeToDownloadAfter)
        {
            // The filter is greater-than-or-equal, so a record updated exactly at
            // timeToDownloadAfter is fetched again.
            return new GetRangeOfMotionListRequest(this)
            {
                User = user,
                LastOnlineUpdate = timeToDownloadAfter.ToFilterableParameter(FilterOperation.GreaterThanOrEqual)
            };
        }
    }
}
