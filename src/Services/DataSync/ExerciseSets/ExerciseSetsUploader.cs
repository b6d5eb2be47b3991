/*
 * Uploads a batch of sets belonging to one user with that user's credential. Then, in a
 * transaction, it copies each returned set's LastCloudUpdate onto the local set with the same
 * cloud id. The upload must succeed before any local set is touched. Failures are caught, reported
 * under the user's upload status key and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Services.DataSync.ExerciseSets.CloudService;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.ExerciseSets
{
    /// <summary>
    /// Uploads one user's sets (api/users/{userId}/sets/{machineId}/v2.3/upload) and records the cloud's update time on
    /// each local set, so that it no longer needs syncing.
    /// </summary>
    public class ExerciseSetsUploader
    {
        private GalrozaUserCodeOauthBroker Broker { get; }

        public ExerciseSetsUploader(GalrozaUserCodeOauthBroker broker)
        {
            Broker = broker;
        }

        public async Task<bool> SyncToServerAndDatabase(IEnumerable<CloudExerciseSet> setsToUpload, IDaoFactory factory)
        {
            var sets = setsToUpload.ToList();
            // An empty batch succeeds without contacting the cloud or reporting status.
            if (sets.Count == 0)
            {
                return true;
            }

            var setDao = factory.Get<ExerciseSetDao>();
            var userDao = factory.Get<UserDao>();
            // The user and the status key both come from the first set, so every set in the batch
            // is taken to share its cloud user.
            var user = userDao.RunInTransaction(() => userDao.GetByCloudId(sets[0].CloudUserId));
            var phaseKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.Sets, sets[0].CloudUserId);
            try
            {
                // Progress starts at 0 of the batch size.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, sets.Count));

                var credential = await Broker.GetCredentialForUser(user.CloudId, user.TokenCode);
                List<CloudExerciseSet> synced;
                using (var service = new ExerciseSetSynchronizationService(Broker.CreateSyncInitializer(credential)))
                {
                    // The list is built before the service is disposed, so no results are read
                    // from a disposed service afterwards.
                    synced = (await service.Sync(sets).ExecuteAsync()).ToList();
                }

                setDao.RunInTransaction(() =>
                {
                    foreach (var cloudSet in synced)
                    {
                        // Returned sets are matched to local ones by cloud id; any returned set
                        // with no local match is skipped.
                        var localSet = setDao.GetByCloudId(cloudSet.CloudId);
                        if (localSet != null)
                        {
                            localSet.LastCloudUpdate = cloudSet.LastCloudUpdate;
                            setDao.SaveOrUpdate(localSet);
                        }
                    }

                    return true;
                });

                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                return true;
            }
            catch (Exception e)
            {
                // An error during the upload or the local update is recorded as Failed and returns
                // false. When the upload itself fails, no local LastCloudUpdate is changed.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(e));
                return false;
            }
        }
    }
}
