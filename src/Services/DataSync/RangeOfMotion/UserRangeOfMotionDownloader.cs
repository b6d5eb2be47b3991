/*
 * Pulls a user's ranges of motion from the cloud service into the local store.
 * DownloadRangesOfMotionAfter can wrap the work in a read/write DAO transaction. It looks up the
 * user by cloud id and skips the download when local data already reaches the requested time.
 * Otherwise it uses the user's OAuth credential to fetch ranges newer than the latest local
 * download date, reports progress, and saves each result, creating local records for ranges not
 * seen before.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.RangeOfMotion.CloudService;
using Galroza.Services.DataSync.Services;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.RangeOfMotion
{
    public class UserRangeOfMotionDownloader
    {
        private GalrozaUserCodeOauthBroker Broker { get; }

        public UserRangeOfMotionDownloader(GalrozaUserCodeOauthBroker broker)
        {
            Broker = broker;
        }

        public Task<bool> DownloadRangesOfMotionAfter(IDaoFactory daoFactory, string cloudUserId, DateTime timeToDownloadAfter, bool runInTransaction = true)
        {
            RangeOfMotion2Dao romDao = daoFactory.Get<RangeOfMotion2Dao>();
            UserDao userDao = daoFactory.Get<UserDao>();

            // Callers already inside a transaction pass false, as Syncer does, so no nested
            // transaction is opened here.
            if (!runInTransaction)
            {
                return InternalDownloadRanges(userDao, romDao, cloudUserId, timeToDownloadAfter);
            }

            return romDao.RunInTransactionAsync(TransactionFlags.Read | TransactionFlags.Write,
                                                () => InternalDownloadRanges(userDao, romDao, cloudUserId, timeToDownloadAfter));
        }

        private Task<bool> InternalDownloadRanges(UserDao userDao, RangeOfMotion2Dao romDao, string cloudUserId, DateTime timeToDownloadAfter)
        {
            User user = userDao.GetByCloudId(cloudUserId);
            DateTime latestDownload = romDao.GetLatestDownloadDate(user);

            if (IsForDataAlreadyDownloaded(timeToDownloadAfter, latestDownload))
            {
                return Task.FromResult(true);
            }

            // The cloud query starts from the stored latest download date, not from the requested
            // time, so everything newer than what is held locally gets fetched.
            return DownloadRangesForUser(romDao, user, latestDownload);
        }

        internal async Task<bool> DownloadRangesForUser(RangeOfMotion2Dao romDao, User user, DateTime latestDownload)
        {
            var phaseKey = new SyncCategoryKey(SyncDirection.Download, SyncItemType.RangesOfMotion, user);
            try
            {
                // Progress is reported as step 0 of 2 before the request and 1 of 2 after it, then
                // Finished; a failure marks the status Failed and rethrows.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 2));
                CloudCollectionResponse<CloudRangeOfMotion> rangesOfMotion = await GetRangesOfMotion(user, latestDownload);
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(1, 2));
                foreach (var romResult in rangesOfMotion)
                {
                    ProcessDownloadedRangeOfMotion(romDao, user, romResult);
                }
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
            }
            catch (Exception e)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(e));
                throw;
            }

            return true;
        }

        private async Task<CloudCollectionResponse<CloudRangeOfMotion>> GetRangesOfMotion(User user, DateTime timeToDownloadAfter)
        {
            GalrozaUserCredential credential = await Broker.GetCredentialForUser(user.CloudId, user.TokenCode);
            var romService = new RangeOfMotionService(Broker.CreateSyncInitializer(credential));
            using (romService)
            {
                // The request is awaited inside the using block, so the service is disposed only
                // after the response has arrived.
                return await romService.GetRangesOfMotion(user, timeToDownloadAfter).ExecuteAsync();
            }
        }

        private static void ProcessDownloadedRangeOfMotion(RangeOfMotion2Dao romDao, User user, CloudRangeOfMotion romResult)
        {
            // A range already stored under this cloud id is kept as it is, apart from DateSynced.
            // An unseen range is built from the cloud fields, marked Confirmed, and takes
            // DateCreated from the cloud's LastLocalUpdate.
            var range = romDao.GetByCloudId(user, romResult.CloudId) ?? new Data.Domain.RangeOfMotion2
            {
                User = user,
                MachineGuid = romResult.MachineGuid,
                LocationId = romResult.LocationId,
                CloudId = romResult.CloudId,
                Exercise = romResult.ExerciseType,
                Confirmed = true,
                StartPosition = romResult.StartPosition,
                EndPosition = romResult.EndPosition,
                DateCreated = romResult.LastLocalUpdate,
                RangeType = romResult.RangeType
            };

            range.DateSynced = romResult.LastOnlineUpdate;

            romDao.SaveOrUpdate(range);
        }

        private static bool IsForDataAlreadyDownloaded(DateTime timeToDownloadAfter, DateTime latestDownload)
        {
            // Skips the download only when local data is at least as new as the requested time and
            // a real time was requested. Example: with the latest download at 10:00, a request
            // after 09:00 is skipped, a request after 11:00 downloads, and DateTime.MinValue
            // always downloads.
            return latestDownload >= timeToDownloadAfter && timeToDownloadAfter > DateTime.MinValue;
        }
    }
}
