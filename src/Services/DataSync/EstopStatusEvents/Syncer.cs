/*
 * Runs E-stop upload passes one at a time. Callers submit a finder to PerformSyncPass and get a
 * task that completes when that finder's pass ends. A single loop drains the queue in order and
 * retries each finder's full sync through Retry.UntilTrue. Each pass keeps asking the finder for
 * events until it returns none, uploading each user's group in its own transaction. Per-user
 * errors are logged, raised on OnException and rethrown. PerformSyncPass and the loop share the
 * queue, the completion dictionary and the _performingSyncPass flag.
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

namespace Galroza.Services.DataSync.EstopStatusEvents
{
    public class Syncer: IItemsSyncer<EstopStatusEvent>, IExceptionHappened
    {
        /// <summary>
        /// Finders awaiting a pass, in request order. The head stays queued until its pass
        /// finishes, so a repeat request for it finds it here.
        /// </summary>
        private readonly Queue<IItemsToSyncFinder<EstopStatusEvent>> _syncingQueue;
        /// <summary>
        /// One completion source per queued finder. Each entry is removed once its result is set.
        /// </summary>
        private readonly Dictionary<IItemsToSyncFinder<EstopStatusEvent>, TaskCompletionSource<bool>> _tasksForRequests;

        /// <summary>
        /// True while InternalSyncPass is draining the queue; it stops a second loop from starting.
        /// </summary>
        private bool _performingSyncPass;

        private SessionWrapper SessionWrapper { get; }
        private EstopEventsUploader Uploader { get; }

        /// <summary>
        /// Passed to RaiseConditionally when a pass still fails after its retries.
        /// </summary>
        private readonly ConditionallyNotifyOptions _syncPassFailOptions = new ConditionallyNotifyOptions(5);

        public event EventHandler<NotifyExceptionEventArgs> OnException;

        public Syncer(SessionWrapper sessionWrapper, 
            EstopEventsUploader uploader)
        {
            this.SessionWrapper = sessionWrapper;
            this.Uploader = uploader;

            _syncingQueue = new Queue<IItemsToSyncFinder<EstopStatusEvent>>();
            _tasksForRequests = new Dictionary<IItemsToSyncFinder<EstopStatusEvent>, TaskCompletionSource<bool>>();
        }

        public Task<bool> PerformSyncPass(IItemsToSyncFinder<EstopStatusEvent> finder)
        {
            // A finder already queued, including the one running now, is not added again. Two
            // calls with the same finder before it finishes both receive the same task.
            if (!_syncingQueue.Contains(finder))
            {
                _syncingQueue.Enqueue(finder);
                _tasksForRequests[finder] = new TaskCompletionSource<bool>();
            }

            var tcs = _tasksForRequests[finder];

            // Starts the loop only when none is running; otherwise the running loop will reach the
            // new finder.
            if (!_performingSyncPass)
            {
                _performingSyncPass = true;
                this.CurrentSyncPassTask = InternalSyncPass();
            }

            return tcs.Task;
        }

        private async Task InternalSyncPass()
        {
            while (_syncingQueue.Count > 0)
            {
                // Peek rather than Dequeue keeps the running finder visible to Contains in
                // PerformSyncPass until its result is set.
                var finder = _syncingQueue.Peek();
                var tcs = _tasksForRequests[finder];

                // SyncAllData is retried through Retry.UntilTrue with the five-second option. A
                // false result takes the failure path below.
                bool syncSucceeded = await Retry.UntilTrue(() => SyncAllData(finder), RetryOptions.DefaultFiveSecondInterval);

                if (!syncSucceeded)
                {
                    // Notification goes through RaiseConditionally with _syncPassFailOptions. The
                    // waiting caller still receives false through tcs regardless.
                    this.OnException?.RaiseConditionally(this, () => new NotifyExceptionEventArgs(
                        "RangeOfMotion Sync Pass failed",
                        new Exception(
                            "An EstopStatusEvent sync pass didn't work after several retries.  Check other errors from this machine")),
                            _syncPassFailOptions);
                    tcs.SetResult(false);
                }
                else
                {
                    tcs.SetResult(true);
                }

                // Removal happens only after SetResult, so a request arriving meanwhile joins this
                // finder's task instead of creating a new one.
                _tasksForRequests.Remove(finder);
                _syncingQueue.Dequeue();
            }
            _performingSyncPass = false;
        }

        private Task<bool> SyncAllData(IItemsToSyncFinder<EstopStatusEvent> finder)
        {
            return SessionWrapper.RunInSessionAsync(async f =>
            {
                // The finder is queried again after each round, so events that appear or remain
                // unsynced are picked up. The pass ends only on an empty lookup, and any user's
                // failure returns false immediately.
                var usersToSync = finder.FindItemsToSync(f);

                while (usersToSync.Any())
                {
                    foreach (var userEvents in usersToSync)
                    {
                        bool success = await SyncUserData(f, userEvents.Key, userEvents.ToList());
                        if (!success)
                        {
                            return false;
                        }
                    }

                    usersToSync = finder.FindItemsToSync(f);
                }

                return true;
            });
        }

        private async Task<bool> SyncUserData(IDaoFactory daoFactory, User user, List<EstopStatusEvent> estopEvents)
        {
            // Same key the uploader uses, so this Failed status overwrites that entry.
            var phaseKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.EstopEvent, "MachineWide");
            var estopDao = daoFactory.Get<EstopStatusEventDao>();

            try
            {
                // Upload receives false so it does not open a second transaction.
                // RethrowExceptions lets its exceptions reach the catch below.
                var runSuccess =
                    await
                        estopDao.RunInTransactionAsync(
                            TransactionFlags.RethrowExceptions,
                            async () =>
                            {
                                await this.Uploader.Upload(daoFactory, estopEvents, false);
                                return true;
                            });

                return runSuccess;
            }
            catch (Exception e)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Failed Syncing Positions", e)));
                // The notification names the user's DisplayName and CloudId. Rethrowing then lets
                // the exception propagate through SyncAllData to the retry loop.
                this.OnException?.Invoke(this, new NotifyExceptionEventArgs(
                        "Error when syncing RangeOfMotion data for: " + user.DisplayName + ": " + user.CloudId, e));
                throw;
            }
        }
        /// <summary>
        /// Task of the loop most recently started by PerformSyncPass; it is replaced each time a
        /// new loop starts.
        /// </summary>
        public Task CurrentSyncPassTask { get; private set; }
    }
}
