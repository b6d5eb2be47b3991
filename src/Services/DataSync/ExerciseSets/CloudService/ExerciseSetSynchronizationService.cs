/*
 * Cloud service named "sets" that builds exercise-set requests without executing them. Sync builds
 * an upload request for a batch. GetSets builds a download request bounded by the user's
 * LastDataDownloaded date and an optional cloud ID.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;

namespace Galroza.Services.DataSync.ExerciseSets.CloudService
{
    public class ExerciseSetSynchronizationService : BaseDataSyncService
    {
        public override string Name => "sets";

        public ExerciseSetSynchronizationService(Initializer initializer) : base(initializer) { }

        /// <summary>
        /// The userId path value comes from the first item only, so the whole batch is sent under
        /// that user's ID. An empty list fails at dataToSync[0].
        /// </summary>
        public SyncSetsRequest Sync(IList<CloudExerciseSet> dataToSync)
        {
            var request = new SyncSetsRequest(this)
            {
                UserId = dataToSync[0].CloudUserId,
                Body = dataToSync
            };

            return request;
        }

        /// <summary>
        /// afterCloudId may be null, since its query parameter is registered as optional.
        /// </summary>
        public DownloadSetsRequest GetSets(User user, string afterCloudId)
        {
            var request = new DownloadSetsRequest(this)
            {
                AfterThisDate = user.LastDataDownloaded,
                AfterThisCloudId = afterCloudId,
                UserId = user.CloudId
            };

            return request;
        }
    }
}
