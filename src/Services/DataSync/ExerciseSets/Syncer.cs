/*
 * Runs exercise set sync passes. Each caller's finder is queued and gets a task that completes
 * with that finder's result. A single loop drains the queue in order and retries each finder's
 * full sync until it succeeds or retrying stops. For every user the finder returns, that user's
 * cloud sets are downloaded first; only if that works are new or locally changed sets given cloud
 * ids and uploaded in batches of ten. Missing comparison cloud ids are then filled in, and those
 * sets are uploaded again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.ExerciseSets.CloudService;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.JsonSerialization;
using Galroza.Util.NotifyException;

namespace Galroza.Services.DataSync.ExerciseSets
{
    public class Syncer : IItemsSyncer<ExerciseSet>, IExceptionHappened
    {
        public event EventHandler<NotifyExceptionEventArgs> OnException;

        private readonly ConditionallyNotifyOptions _syncPassFailOptions = new ConditionallyNotifyOptions(5);
        private readonly ConditionallyNotifyOptions _badDatesErrorsSentOptions = new ConditionallyNotifyOptions(5);
        private readonly ConditionallyNotifyOptions _uploadBecauseNoDownloadErrorsSentOptions = new ConditionallyNotifyOptions(5);
        private bool _performingSyncPass;
        private readonly Queue<IItemsToSyncFinder<ExerciseSet>> _syncingQueue;
        private readonly Dictionary<IItemsToSyncFinder<ExerciseSet>, TaskCompletionSource<bool>> _tasksForRequests;


        private SessionWrapper SessionWrapper { get; }
        private UserSetsDownloader Downloader { get; }
        private ExerciseSetsUploader Uploader { get; }
        private Config.MachineOptions Options { get; }

        public Syncer(SessionWrapper sessionWrapper,
                      UserSetsDownloader downloader,
                      ExerciseSetsUploader uploader,
                      Config.MachineOptions options)
        {
            SessionWrapper = sessionWrapper;
            Downloader = downloader;
            Uploader = uploader;
            Options = options;
            _syncingQueue = new Queue<IItemsToSyncFinder<ExerciseSet>>();
            _tasksForRequests = new Dictionary<IItemsToSyncFinder<ExerciseSet>, TaskCompletionSource<bool>>();
        }

        /// <summary>
        /// A finder that is already queued shares its existing task, so duplicate requests get one
        /// result. A new loop starts only when none is running; otherwise the running loop reaches
        /// the newly queued finder before it exits.
        /// </summary>
        public Task<bool> PerformSyncPass(IItemsToSyncFinder<ExerciseSet> finder)
        {
            if (!_syncingQueue.Contains(finder))
            {
                _syncingQueue.Enqueue(finder);
                _tasksForRequests[finder] = new TaskCompletionSource<bool>();
            }

            var tcs = _tasksForRequests[finder];
            if (!_performingSyncPass)
            {
                _performingSyncPass = true;
                CurrentSyncPassTask = InternalSyncPass();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Task of the most recently started loop, for callers that need to await the whole pass
        /// rather than one finder's result.
        /// </summary>
        public Task CurrentSyncPassTask { get; private set; }

        private async Task InternalSyncPass()
        {
            while (_syncingQueue.Count > 0)
            {
                // The finder stays at the head of the queue while it is processed, so a repeat
                // request for it in that time joins its pending task; it is dequeued only after
                // its result is set.
                var finder = _syncingQueue.Peek();
                var tcs = _tasksForRequests[finder];
                // Reruns SyncAllData with the default five-second retry options; false means it
                // still had not succeeded when retrying stopped.
                var result = await Retry.UntilTrue(() => SyncAllData(finder), RetryOptions.DefaultFiveSecondInterval);
                if (!result)
                {
                    OnException?.RaiseConditionally(this, () => 
                        new NotifyExceptionEventArgs(
                            "Exercise Sets Sync Pass failed", 
                            new Exception("An ExerciseSets sync pass didn't work after several retries.  Check other errors from this machine")
                        ),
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

        /// <summary>
        /// Keeps asking the finder for sets grouped by user until it returns none, so sets that
        /// become due during the pass are handled in the same pass; the loop ends only when synced
        /// sets stop qualifying. The first user that fails ends the attempt with false, and the
        /// remaining users wait for the retry.
        /// </summary>
        private Task<bool> SyncAllData(IItemsToSyncFinder<ExerciseSet> finder)
        {
            return SessionWrapper.RunInSessionAsync(async f =>
            {
                var userLookup = finder.FindItemsToSync(f);
                while (userLookup.Any())
                {
                    foreach (var user in userLookup)
                    {
                        var success = await SyncUserSets(f, user.Key, user.ToArray());
                        if (!success)
                        {
                            return false;
                        }
                    }
                    userLookup = finder.FindItemsToSync(f);
                }
                return true;
            });
        }

        /// <summary>
        /// Download runs before upload so cloud changes land locally first; if the download fails,
        /// nothing is uploaded and the user counts as failed.
        /// </summary>
        private async Task<bool> SyncUserSets(IDaoFactory factory, User user, ExerciseSet[] sets)
        {
            var exerciseSetDao = factory.Get<ExerciseSetDao>();
            var downloadWorked = await exerciseSetDao.RunInTransactionAsync(() => Downloader.DownloadSetsForUser(user, factory));

            if (!downloadWorked)
            {
                OnException.RaiseConditionally(this, () =>
                    new NotifyExceptionEventArgs(
                        "Did not upload sets because download failed for user: " + user.DisplayName + " (Cloud ID: "+user.CloudId+")",
                        new Exceptions.DataUploadException(
                            "Did not upload sets for user: " + user.DisplayName 
                          + " (Cloud ID: " + user.CloudId + ") because the download failed!"
                        )
                    ),
                    _uploadBecauseNoDownloadErrorsSentOptions
                );
                return false;
            }

            // Reports sets the finder returned that the upload filter below skips, because their
            // cloud timestamp is not older than their local one.
            NotifyAboutSkippedSets(sets);
            // For example, LastUpdate 10:05 against LastCloudUpdate 10:00 qualifies for upload,
            // while equal times do not.
            var setsToUpload = sets.Where(set => set.CloudId == null
                                              || set.LastCloudUpdate < set.LastUpdate)
                                              .ToList();
            // The Select is deferred, so each set is converted only when UploadSetsInBatches
            // enumerates it.
            var cloudSetsToUpload = exerciseSetDao.RunInTransaction(() => exerciseSetDao.EnsureCloudId(setsToUpload))
                                                  .Select(set => set.ToCloudExerciseSet());
            
            var uploadWorked = await UploadSetsInBatches(factory, cloudSetsToUpload);
            var fixIdsWorked = true;
            // Fixes sets whose comparison set is linked locally but whose ComparisonCloudId is
            // still empty, because the comparison set may only have received a cloud id in the
            // upload above.
            if (exerciseSetDao.GetSetsWithComparisonSetAndNoComparisonCloudId(user, Options.MachineGuid).Any())
            {
                fixIdsWorked = await FixComparisonCloudIdsForUser(user, factory);
            }

            return uploadWorked && fixIdsWorked;
        }

        /// <summary>
        /// Sends sets ten at a time and stops at the first batch that fails; an empty sequence
        /// produces no batches and returns true.
        /// </summary>
        private async Task<bool> UploadSetsInBatches(IDaoFactory factory, IEnumerable<CloudExerciseSet> setsToUpload)
        {
            var setBatches = setsToUpload.SplitIntoBatches(10);
            var uploadWorked = true;
            foreach (var batch in setBatches)
            {
                uploadWorked = await Uploader.SyncToServerAndDatabase(batch, factory);
                if (!uploadWorked)
                {
                    break;
                }
            }
            return uploadWorked;
        }

        private async Task<bool> FixComparisonCloudIdsForUser(User user, IDaoFactory factory)
        {
            var setDao = factory.Get<ExerciseSetDao>();
            // ReSharper disable once AccessToModifiedClosure
            var guid = Options.MachineGuid;
            // The Where is deferred, so it is evaluated again each time setsToFix is enumerated:
            // once in the save loop and once for the upload.
            var setsToFix = setDao.RunInTransaction(() => setDao.GetSetsWithComparisonSetAndNoComparisonCloudId(user, guid))
                                  .Where(set => set.ComparisonSet.CloudId != null);
            setDao.RunInTransaction(() =>
            {
                foreach (var set in setsToFix)
                {
                    // Bumping LastUpdate makes the set count as changed since its last cloud
                    // update, which matches the upload filter in SyncUserSets.
                    set.ComparisonCloudId = set.ComparisonSet.CloudId;
                    set.LastUpdate = DateTime.Now;
                    setDao.SaveOrUpdate(set);
                }
                return true;
            });
            return await UploadSetsInBatches(factory, setsToFix.Select(set => set.ToCloudExerciseSet()));
        }

        /// <summary>
        /// Flags sets that have a cloud id but whose LastCloudUpdate is at or after LastUpdate (for
        /// example, both 10:00). Each is reported with its full cloud form as JSON through
        /// RaiseConditionally with its own options.
        /// </summary>
        private void NotifyAboutSkippedSets(IEnumerable<ExerciseSet> sets)
        {
            foreach (var setToNotifyAbout in sets.Where(set => set.CloudId != null
                                                          && set.LastCloudUpdate >= set.LastUpdate))
            {
                OnException.RaiseConditionally(this, () =>
                {
                    return new NotifyExceptionEventArgs(
                        "Bad dates for set for: " + setToNotifyAbout.User.DisplayName + ": " +
                        setToNotifyAbout.User.CloudId,
                        new Exceptions.DataUploadException(
                            "Somehow the query for sets to sync thought this was a good set to upload.  " +
                            string.Format("However, it fails because of the dates.  Latest Local Update: {0:u} vs Latest Cloud Update: {1:u}.\n\n",
                                setToNotifyAbout.LastUpdate,
                                setToNotifyAbout.LastCloudUpdate)
                            + "Full Data: \n\n" +
                            setToNotifyAbout.ToCloudExerciseSet().PrepareForMessage().ToJsonString()));
                },
                _badDatesErrorsSentOptions);
            }
        }
    }
}
