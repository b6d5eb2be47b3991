/*
 * Runs range-of-motion sync passes one at a time from a queue of finder requests. PerformSyncPass
 * returns a task that completes with true or false when that finder's pass ends, and the first
 * request starts a loop that drains the queue in order. For each finder the loop retries a
 * session-wide pass. That pass keeps asking the finder for ranges grouped by user, and for each
 * user it downloads newer cloud data and then uploads the local ranges inside one write
 * transaction. The queue, the pending-task map and the running flag are shared between
 * PerformSyncPass and that loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.DataSync.RangeOfMotion
{
    public class Syncer : IItemsSyncer<Galroza.Data.Domain.RangeOfMotion2>, IExceptionHappened
    {
        private SessionWrapper SessionWrapper { get; }
        private UserRangeOfMotionDownloader Downloader { get; }
        private UserRangeOfMotionUploader Uploader { get; }
        public Task CurrentSyncPassTask { get; private set; }
        /// <summary>
        /// True while InternalSyncPass is draining the queue. It stops PerformSyncPass from
        /// starting a second loop and is cleared only after the queue is empty.
        /// </summary>
        private bool _performingSyncPass;
        /// <summary>
        /// A finder stays at the head of this queue while its pass runs and is dequeued only after
        /// its result is set.
        /// </summary>
        private readonly Queue<IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>> _syncingQueue;
        /// <summary>
        /// Holds one completion source per queued finder; its task is what PerformSyncPass returns,
        /// and the entry is removed once the result has been set.
        /// </summary>
        private readonly Dictionary<IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>, TaskCompletionSource<bool>> _tasksForRequests;
        private readonly ConditionallyNotifyOptions _syncPassFailOptions = new ConditionallyNotifyOptions(5);

        public Syncer(
            SessionWrapper sessionWrapper,
            UserRangeOfMotionDownloader downloader,
            UserRangeOfMotionUploader uploader)
        {
            SessionWrapper = sessionWrapper;
            Downloader = downloader;
            Uploader = uploader;
            _syncingQueue = new Queue<IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>>();
            _tasksForRequests = new Dictionary<IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>, TaskCompletionSource<bool>>();
        }

        public Task<bool> PerformSyncPass(IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2> finder)
        {
            // Requests are deduplicated by finder: if the finder is already queued, the caller
            // receives the same task as the earlier request.
            if (!_syncingQueue.Contains(finder))
            {
                _syncingQueue.Enqueue(finder);
                _tasksForRequests[finder] = new TaskCompletionSource<bool>();
            }

            TaskCompletionSource<bool> tcs = _tasksForRequests[finder];

            // Starts the drain loop only when none is active; otherwise the newly queued finder is
            // handled by the loop that is already running.
            if (!_performingSyncPass)
            {
                _performingSyncPass = true;
                CurrentSyncPassTask = InternalSyncPass();
            }

            return tcs.Task;
        }

        private async Task InternalSyncPass()
        {
            while (_syncingQueue.Count > 0)
            {
                // Uses Peek rather than Dequeue, so the finder counts as queued while its pass is
                // in progress.
                IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2> finder = _syncingQueue.Peek();
                TaskCompletionSource<bool> tcs = _tasksForRequests[finder];
                // If the retried pass ends in false, this raises a conditional notification and
                // completes the caller's task with false. The loop then goes on to the next finder
                // in either case.
                if (!await Retry.UntilTrue(() => SyncAllData(finder)))
                {
                    OnException?.RaiseConditionally(this,
                        () => new NotifyExceptionEventArgs("RangeOfMotion Sync Pass failed",
                                                                   new Exception(
                                                                       $"A RangeOfMotion sync pass didn't work after several retries.  Check other errors from this machine")),
                        _syncPassFailOptions);
                    tcs.SetResult(false);
                }
                else
                {
                    tcs.SetResult(true);
                }

                _tasksForRequests.Remove(finder);
                _syncingQueue.Dequeue();
            }

            _performingSyncPass = false;
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;

        private Task<bool> SyncAllData(IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2> finder)
        {
            return SessionWrapper.RunInSessionAsync(async f =>
            {
                ILookup<User, Galroza.Data.Domain.RangeOfMotion2> items = finder.FindItemsToSync(f);
                // Succeeds only once the finder comes back empty, so a finder that keeps returning
                // items keeps this loop running.
                while (items.Any())
                {
                    foreach (IGrouping<User, Galroza.Data.Domain.RangeOfMotion2> userRoms in items)
                    {
                        // The first user whose sync returns false ends the pass with false, and
                        // the remaining users in this round are not synced.
                        if (!await SyncUserData(f, userRoms.Key, userRoms.ToList()))
                            return false;
                    }

                    // in case additional ranges were added or updated during this sync pass
                    items = finder.FindItemsToSync(f);
                }

                return true;
            });
        }

        /// <summary>
        /// Syncs one user's ranges by downloading first and then uploading, both in one write
        /// transaction opened here. Errors are recorded under the upload status key for the user,
        /// reported and rethrown.
        /// </summary>
        private async Task<bool> SyncUserData(IDaoFactory daoFactory, User user, List<Galroza.Data.Domain.RangeOfMotion2> ranges)
        {
            var phaseKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.RangesOfMotion, user);

            RangeOfMotion2Dao romDao = daoFactory.Get<RangeOfMotion2Dao>();
            try
            {
                return await romDao.RunInTransactionAsync(TransactionFlags.Write, async () =>
                {
                    // we have to download first because we need the latest download time
                    DateTime latest = romDao.GetLatestDownloadDate(user);
                    // The false arguments stop the downloader and the uploader from opening their
                    // own transactions, so both run inside the one started here.
                    await Downloader.DownloadRangesOfMotionAfter(daoFactory, user.CloudId, latest, false);
                    await Uploader.Upload(daoFactory, ranges, false);
                    return true;
                });
            }
            catch (Exception e)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Failed Syncing Positions", e)));
                OnException?.Invoke(this,
                    new NotifyExceptionEventArgs(
                        $"Error when syncing RangeOfMotion data for: {user.DisplayName}: {user.CloudId}", e));
                // Rethrowing passes the exception on to SyncAllData and the retry wrapper after
                // the status and notification have been recorded.
                throw;
            }
        }
    }
}
