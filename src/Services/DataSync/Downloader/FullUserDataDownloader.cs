/*
 * Downloads everything the cloud holds for one user in three fixed steps: profile, then ranges of
 * motion, then exercise sets. All three steps can run inside one transaction opened through the
 * user DAO. Each step reports progress as 0/3, 1/3 or 2/3 under one status key before it starts. A
 * failed step writes a Failed status naming the cloud user ID and returns false, so later steps
 * never run. Only the sets downloader's exception events are forwarded to this class's OnException
 * subscribers.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Unity;

namespace Galroza.Services.DataSync.Downloader
{
    public class FullUserDataDownloader : IExceptionHappened
    {
        private UserProfileDownloader UserProfileDownloader { get; }
        private RangeOfMotion.UserRangeOfMotionDownloader UserRangeOfMotionDownloader { get; }
        private ExerciseSets.UserSetsDownloader UserSetsDownloader { get; }

        public event EventHandler<NotifyExceptionEventArgs> OnException;

        public FullUserDataDownloader(UserProfileDownloader userProfileDownloader, 
            UserRangeOfMotionDownloader userRangeOfMotionDownloader,
            UserSetsDownloader userSetsDownloader)
        {
            this.UserProfileDownloader = userProfileDownloader;
            this.UserRangeOfMotionDownloader = userRangeOfMotionDownloader;
            this.UserSetsDownloader = userSetsDownloader;

            // Only the sets downloader is subscribed, so exceptions raised by the profile or
            // range-of-motion downloaders do not reach OnException here.
            this.UserSetsDownloader.OnException += BubbleNotifiedException;
        }

        private void BubbleNotifiedException(object sender, NotifyExceptionEventArgs notifyExceptionEventArgs)
        {
            this.OnException.RaiseEvent(this, notifyExceptionEventArgs);
        }

        /// <summary>
        /// With runInTransaction true, the three steps share a single transaction from UserDao.
        /// Pass false when the caller already runs inside one; the inner downloaders are themselves
        /// passed false here.
        /// </summary>
        public Task<bool> DownloadData(IDaoFactory daoFactory, string cloudUserId, string galrozaCode, bool runInTransaction = true)
        {
            var userDao = daoFactory.Get<UserDao>();

            if (!runInTransaction)
            {
                return InternalDownloadData(daoFactory, cloudUserId, galrozaCode);
            }

            var task = userDao.RunInTransactionAsync(() =>
            {
                return InternalDownloadData(daoFactory, cloudUserId, galrozaCode);
            });

            return task;
        }

        private async Task<bool> InternalDownloadData(IDaoFactory daoFactory, string cloudUserId, string galrozaCode)
        {
            // The key combines download direction, the AllUserData category and this cloud user
            // ID, so every status update below lands on the same entry.
            SyncCategoryKey phaseKey = new SyncCategoryKey(SyncDirection.Download, SyncItemType.AllUserData, cloudUserId);
            CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 3));

            // A false result stops the whole download here, before ranges of motion or sets are
            // requested.
            if (!await this.UserProfileDownloader.DownloadUserData(daoFactory, cloudUserId, galrozaCode, false))
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Unable to download user data for user with Unique ID: " + cloudUserId)));
                return false;
            }
            CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(1, 3));

            // DateTime.MinValue, the earliest value DateTime can hold, is passed as the date
            // argument.
            if (!await this.UserRangeOfMotionDownloader.DownloadRangesOfMotionAfter(daoFactory, cloudUserId,
                DateTime.MinValue, false))
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Unable to download ranges of motion for user with Unique ID: " + cloudUserId)));
                return false;
            }
            CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(2, 3));
            
            // DateTime.MaxValue, the latest value DateTime can hold, is passed as the date
            // argument.
            var syncResult = await this.UserSetsDownloader.DownloadSetsIfNewer(cloudUserId, DateTime.MaxValue, daoFactory, false);
            // SyncWorked=true passes. SyncWorked=false with ConditionMet=false also passes,
            // because an unmet condition is not treated as a failure. Only SyncWorked=false with
            // ConditionMet=true fails.
            bool setsDownloaded = syncResult.SyncWorked || !syncResult.ConditionMet;

            if (!setsDownloaded)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Failed downloading exercise data for user with Unique ID: " + cloudUserId)));
                return false;
            }

            CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));

            // setsDownloaded is always true at this point, because the false case has already
            // returned.
            return setsDownloaded;
        }
    }
}
