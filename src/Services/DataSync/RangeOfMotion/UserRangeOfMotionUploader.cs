/*
 * Uploads a batch of one user's RangeOfMotion2 records to the cloud, one at a time, and stores
 * each server sync time locally. Upload decides whether the work runs inside a DAO transaction.
 * InternalUpload validates the batch, gets the user's credential from the broker, and sends each
 * record with a PUT. Status goes to CloudLogging.Work under an upload key for that user, and
 * failures are logged and then rethrown rather than returned as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Exceptions;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.RangeOfMotion.CloudService;
using Galroza.Services.DataSync.Services;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.RangeOfMotion
{
    public class UserRangeOfMotionUploader
    {
        private GalrozaUserCodeOauthBroker Broker { get; }

        public UserRangeOfMotionUploader(GalrozaUserCodeOauthBroker broker)
        {
            Broker = broker;
        }

        public Task<bool> Upload(IDaoFactory daoFactory, IReadOnlyList<RangeOfMotion2> ranges, bool runInTransaction = true)
        {
            var romDao = daoFactory.Get<RangeOfMotion2Dao>();

            // With runInTransaction false, the upload runs without opening a transaction of its
            // own.
            if (!runInTransaction)
            {
                return InternalUpload(romDao, ranges);
            }

            return romDao.RunInTransactionAsync(() => InternalUpload(romDao, ranges));
        }

        private async Task<bool> InternalUpload(RangeOfMotion2Dao romDao, IReadOnlyList<RangeOfMotion2> ranges)
        {
            // These two checks throw before the status key exists, so an empty or mixed-user batch
            // leaves no status entry.
            if (ranges.Count <= 0)
            {
                throw new ArgumentException("Tried sending empty list of ranges!", nameof(ranges));
            }

            if (ranges.Any(r => r.User != ranges[0].User))
            {
                throw new ArgumentException("Not all ranges are for the same user!", nameof(ranges));
            }

            var user = ranges[0].User;

            var phaseKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.RangesOfMotion, user);

            try
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 1));

                // Thrown inside the try, so a user without a cloud id or token is marked Failed
                // before the exception is rethrown.
                if (string.IsNullOrEmpty(ranges[0].User.CloudId) || string.IsNullOrEmpty(ranges[0].User.TokenCode))
                {
                    throw new ArgumentException($"Cannot upload data!  Database is missing TokenCode or Cloud ID for user: {phaseKey.UsersName}", nameof(ranges));
                }

                var credential = await Broker.GetCredentialForUser(user.CloudId, user.TokenCode);

                using (var service = new RangeOfMotionService(Broker.CreateSyncInitializer(credential)))
                {
                    var numSynced = 0;
                    var totalRanges = ranges.Count;

                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(numSynced, totalRanges));

                    foreach (var range in ranges)
                    {
                        var response = await service.PutRangeOfMotion(range).ExecuteAsync();
                        // Each record is saved right after its own PUT, so a failure partway
                        // through leaves the earlier records already updated through the DAO.
                        range.DateSynced = response.Item.LastOnlineUpdate;

                        romDao.SaveOrUpdate(range);

                        numSynced++;

                        // Progress counts completed records, so with 3 ranges it goes 0/3, 1/3,
                        // 2/3, 3/3.
                        CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(numSynced, totalRanges));
                    }

                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                }
            }
            catch (Exception e)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(e));
                throw;
            }

            return true;
        }
    }
}
