/*
 * Downloads a user's exercise sets from the cloud service into the local database.
 * DownloadSetsIfNewer looks the user up by cloud id and downloads only when the given timestamp is
 * after the user's LastDataDownloaded. DownloadSetsForUser, which Syncer also calls directly,
 * makes up to five attempts: each ensures the user's token code, downloads ranges of motion if
 * they are not already done, and then pages through sets. Each page updates matching local sets,
 * links comparison sets by cloud id, advances LastDataDownloaded and reports progress, until the
 * service returns an empty page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.ExerciseSets.CloudService;
using Galroza.Services.DataSync.Exceptions;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.ExerciseSets
{
    public class UserSetsDownloader : IExceptionHappened
    {
        public event EventHandler<NotifyExceptionEventArgs> OnException;

        private readonly ConditionallyNotifyOptions _downloadErrorsSentOptions = new ConditionallyNotifyOptions(5);

        private GalrozaUserCodeOauthBroker Broker { get; }
        private UserTokenCodeDownloader TokenCodeDownloader { get; }
        private UserRangeOfMotionDownloader RangeDownloader { get; }

        public UserSetsDownloader(GalrozaUserCodeOauthBroker broker, 
                                  UserTokenCodeDownloader tokenCodeDownloader,
                                  UserRangeOfMotionDownloader rangeDownloader)
        {
            Broker = broker;
            TokenCodeDownloader = tokenCodeDownloader;
            RangeDownloader = rangeDownloader;
        }

        /// <summary>
        /// Pass runInTransaction as false when the caller already holds a transaction, as the queue
        /// processor does.
        /// </summary>
        public Task<ConditionalSyncResult> DownloadSetsIfNewer(string userCloudId, DateTime timestamp, IDaoFactory daoFactory, bool runInTransaction = true)
        {
            var userDao = daoFactory.Get<UserDao>();
            if (!runInTransaction)
            {
                return InternalDownloadSetsIfNewer(userDao, userCloudId, timestamp, daoFactory);
            }
            return userDao.RunInTransactionAsync(() => InternalDownloadSetsIfNewer(userDao, userCloudId, timestamp, daoFactory));
        }

        private Task<ConditionalSyncResult> InternalDownloadSetsIfNewer(UserDao userDao, string userCloudId, DateTime timestamp, IDaoFactory factory)
        {
            var dbUser = userDao.GetByCloudId(userCloudId);
            if (dbUser == null)
            {
                // A message for a cloud user who is unknown locally is treated as an error, not as
                // a skipped download.
                throw new DataDownloadException("User ID: " + userCloudId 
                    + " does not correspond with a user in the local database.  This should not get thrown now that pre-startup sync is a thing.");
            }
            return InternalDownloadSetsIfNewer(dbUser, timestamp, factory);
        }

        private async Task<ConditionalSyncResult> InternalDownloadSetsIfNewer(User dbUser, DateTime timestamp, IDaoFactory factory)
        {
            var latestDownload = dbUser.LastDataDownloaded;

            var result = default(ConditionalSyncResult);
            // Equal timestamps count as already downloaded: ConditionMet and SyncWorked are both
            // false, which callers treat as nothing to do.
            if (timestamp > latestDownload)
            {
                result.ConditionMet = true;
                var downloadWorked = await DownloadSetsForUser(dbUser, factory);
                result.SyncWorked = downloadWorked;
            }
            else
            {
                result.ConditionMet = false;
                result.SyncWorked = false;
            }
            return result;
        }

        internal async Task<bool> DownloadSetsForUser(User user, IDaoFactory factory)
        {
            var setDao = factory.Get<ExerciseSetDao>();
            var userDao = factory.Get<UserDao>();
            var rom2Dao = factory.Get<RangeOfMotion2Dao>();

            int attempts = 0;
            const int maxAttempts = 5;
            bool rangesDownloaded = false;

            // Range failures and set failures each use up one of the five attempts. Once ranges
            // succeed, they are not downloaded again in later attempts. A failed set attempt waits
            // 15 seconds inside PerformDownloadAttempt, but this method adds no delay after a
            // range failure.
            while (attempts < maxAttempts)
            {
                //===== ENSURE TOKEN CODE
                await TokenCodeDownloader.EnsureTokenCodeForUser(user, userDao);

                if (!rangesDownloaded)
                {
                    //===== DOWNLOAD RANGES OF MOTION
                    var lastDownloadDate = rom2Dao.GetLatestDownloadDate(user);
                    rangesDownloaded =
                        await RangeDownloader.DownloadRangesForUser(rom2Dao, user,
                            lastDownloadDate);
                    if (!rangesDownloaded)
                    {
                        attempts += 1;
                        continue;
                    }
                }

                if (await PerformDownloadAttempt(user, userDao, setDao, rom2Dao))
                {
                    return true;
                }
                //if we fail to download exercise sets for this user, increment attempts and try again
                attempts += 1;
            }
            //if we hit 5 attempts when trying to download exercise sets for this user, return failure
            return false;
        }

        private async Task<bool> PerformDownloadAttempt(User user, UserDao userDao, ExerciseSetDao setDao,
            RangeOfMotion2Dao rom2Dao)
        {
            var phaseKey = new SyncCategoryKey(SyncDirection.Download, SyncItemType.Sets, user);

            CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 100));

            try
            {
                //===== GET CREDENTIAL AND CREATE SYNC SERVICE
                var credential = await Broker.GetCredentialForUser(user.CloudId, user.TokenCode);
                var syncService = new ExerciseSetSynchronizationService(Broker.CreateSyncInitializer(credential));

                bool userUpdated = false;
                // Paging resumes after the cloud id of the last set downloaded up to
                // LastDataDownloaded; each set in a page then moves this cursor forward.
                var lastDownloadCloudId = setDao.GetLastDownloadedCloudId(user, user.LastDataDownloaded);

                // The default DateTime has year 1, so a later year means the user has downloaded
                // before; a first download has no starting point for progress.
                var hasPreviousLatestDownload = user.LastDataDownloaded.Year > 1;
                
                var now = DateTime.Now;
                var previousLatestDownload = user.LastDataDownloaded;
                var totalTime = now - previousLatestDownload;

                bool syncingSets = true;

                while (syncingSets)
                {
                    //===== DOWNLOAD THE SETS
                    var newSets = (await syncService.GetSets(user, lastDownloadCloudId).ExecuteAsync()).ToList();
            
                    foreach (CloudExerciseSet downloadSet in newSets)
                    {
                        // The flag tells the match lookup whether the cloud set was recorded by
                        // this machine.
                        var setsToUpdate = downloadSet.GetSetsThatMatch(setDao, downloadSet.MachineGuid == Broker.Options.MachineGuid);

                        foreach (var set in setsToUpdate)
                        {
                            var localDownload = downloadSet;

                            // Only strictly newer cloud data overwrites a local set, so
                            // downloading the same page again does not rewrite sets.
                            if (localDownload.LastCloudUpdate > set.LastCloudUpdate)
                            {
                                localDownload.ApplyCloudDataToSet(set, userDao, setDao, rom2Dao);
                                setDao.Persist(set);
                            }

                            // LastDataDownloaded follows the newest LastCloudUpdate among matched
                            // sets and is saved once, after paging ends.
                            if (set.LastCloudUpdate > user.LastDataDownloaded)
                            {
                                user.LastDataDownloaded = set.LastCloudUpdate;
                                userUpdated = true;
                            }
                        }

                        lastDownloadCloudId = downloadSet.CloudId;
                    }

                    // A set that refers to its comparison by cloud id is linked to the local
                    // comparison set once that set exists locally, which may happen in this page
                    // or a later one.
                    foreach (var set in setDao.GetSetsWithComparisionCloudIdAndNoComparisonSet(user))
                    {
                        var comparisonSet = setDao.GetByCloudId(set.ComparisonCloudId);
                        if (comparisonSet != null)
                        {
                            set.ComparisonSet = comparisonSet;
                            setDao.Persist(set);
                        }
                    }

                    // On a first download, the starting point becomes the newest timestamp reached
                    // after the first page, and progress for that page is reported as 1.
                    if (!hasPreviousLatestDownload)
                    {
                        previousLatestDownload = user.LastDataDownloaded;
                        totalTime = now - previousLatestDownload;
                    }

                    var totalLatestDownloadDifference = user.LastDataDownloaded - previousLatestDownload;
                    // Progress is the share of the time from the old LastDataDownloaded to now
                    // that has been covered; for example, start 0:00, now 10:00 and reached 4:00
                    // gives 40.
                    var reportedProgress = hasPreviousLatestDownload ? (int)(totalLatestDownloadDifference.TotalSeconds/ totalTime.TotalSeconds*100) : 1;
                    
                    hasPreviousLatestDownload = true;
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(reportedProgress, 100));

                    // An empty page ends paging; a non-empty page loops again from the advanced
                    // cursor.
                    syncingSets = newSets.Any();
                }

                if (userUpdated)
                {
                    userDao.Persist(user);
                }

                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                return true;
            }
            catch (Exception e)
            {
                // A failure is reported through RaiseConditionally and marked failed in the
                // status, then followed by a 15-second wait before the caller's next attempt.
                OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs(
                    "Error occurred while download exercise set data for user: " + user.CloudId + ", " + user.DisplayName,
                    new DataDownloadException("Error when downloading exercise data.  Here is the user to download for: " 
                                              + user.DisplayName + " (Cloud ID: "+user.CloudId+")", e)
                ), _downloadErrorsSentOptions);
                CloudLogging.Work.SetStatus(phaseKey,
                    StatusDetails.Failed(
                        new DataDownloadException(
                            $"Error when downloading exercise set data for: {phaseKey.UsersName}.  Trying again in 15 seconds", e)));

                await Task.Delay(TimeSpan.FromSeconds(15));
                return false;
            }
        }
    }
}
