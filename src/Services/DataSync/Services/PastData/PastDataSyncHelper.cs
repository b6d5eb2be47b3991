/*
 * SyncData uploads a summary of each user that needs past-data syncing, which includes profile
 * fields and the sets found for them, to the pastdatasync service in batches of five. After each
 * batch the server accepts, it stamps those users locally with their last workout date.
 * GetDataToSync loads every user in one session and transaction before any upload starts, and
 * SyncToServerAndDatabase runs each batch in its own session. Status goes to CloudLogging under
 * one machine-wide key. The _batchFailed flag is reset at the start of each SyncData run and stops
 * later progress or success updates from replacing a failed status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.NotifyException;

using Google.Apis.Requests;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Status;
using Galroza.Util.Extensions;

using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.PastData
{
	public class PastDataSynchronizationHelper : IExceptionHappened
	{
		private readonly SessionWrapper _sessionWrapper;
		private readonly PastDataSynchronizationService _syncService;
		private readonly SyncCategoryKey _categoryKey;
		/// <summary>
		/// Shared by every conditional raise of OnException from this helper, so it applies across
		/// batches and runs.
		/// </summary>
		private readonly ConditionallyNotifyOptions _badSyncErrorsSentOptions = new ConditionallyNotifyOptions(5);
		/// <summary>
		/// Set by any failed batch. The remaining batches still run, but they no longer post
		/// progress or the final success.
		/// </summary>
		private bool _batchFailed;

		public PastDataSynchronizationHelper(SessionWrapper sessionWrapper, PastDataSynchronizationService syncService)
		{
			_sessionWrapper = sessionWrapper;
			_syncService = syncService;
			_categoryKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.PastUserData, "MachineWide");
		}

		/// <summary>
		/// ToArray forces the query to run while the session and transaction are still open,
		/// because the LINQ expression would otherwise be evaluated lazily after both have closed.
		/// </summary>
		public IEnumerable<PastDataUser> GetDataToSync()
		{
			return _sessionWrapper.RunInSession(factory =>
			{
				UserDao userDao = factory.Get<UserDao>();
				return userDao.RunInTransaction(() =>
				{
					ExerciseSetDao setDao = factory.Get<ExerciseSetDao>();
					// Each tuple pairs a user with a time that is passed, along with a two-hour
					// span, to GetExercisesByTime.
					return (from t in userDao.GetUsersThatNeedPastDataSyncing()
							select PrepareSyncObjectForUser(t.Item1, setDao.GetExercisesByTime(t.Item1, t.Item2, TimeSpan.FromHours(2)))).ToArray();
				});
			});
		}

		private PastDataUser PrepareSyncObjectForUser(User user, IEnumerable<ExerciseSet> sets)
		{
			return new PastDataUser()
			{
				UserId = user.Id,
				FirstName = user.FirstName,
				LastName = user.LastName,
				BirthDate = new DateTime(user.BirthDate.Year, user.BirthDate.Month, user.BirthDate.Day, 0, 0, 0, DateTimeKind.Utc),
				Gender = user.Gender,
				ClientId = user.ClientId,
				CreateDate = user.CreateDate,
				LastWorkout = PrepareLastWorkout(sets),
				Height = user.Height,
				Deleted = user.Deleted,
			};
		}

		/// <summary>
		/// Date is the ExerciseDate of the last set in the given order, or DateTime.MinValue when
		/// there are no sets. Each set becomes "FullExerciseName ProtocolLine".
		/// </summary>
		private static LastWorkout PrepareLastWorkout(IEnumerable<ExerciseSet> sets)
		{
			var pastDataSets = sets.ToArray();
			return new LastWorkout()
			{
				Date = pastDataSets.LastOrDefault()?.ExerciseDate ?? DateTime.MinValue,
				SetsPerformed = (from s in pastDataSets select s.FullExerciseName + " " + s.ProtocolLine).ToArray()
			};
		}

		public async Task SyncData()
		{
			// With no users to sync, the loop and the partial-batch branch are skipped and the run
			// goes straight to Successful.
			CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Processing(0, 0));
			_batchFailed = false;
			var usersToSync = GetDataToSync();
			int usersSynced = 0;
			// The five-slot buffer is reused for every batch and cleared after each full one.
			var currentRequestUsers = new PastDataUser[5];
			int usersInRequest = 0;
			foreach (var pastDataUser in usersToSync)
			{

				// With 12 users, this sends batches of 5 and 5 from this loop, and the remaining 2
				// go out after the loop.
				currentRequestUsers[usersInRequest++] = pastDataUser;
				if (usersInRequest == 5)
				{
					await SyncToServerAndDatabase(currentRequestUsers);
					Array.Clear(currentRequestUsers, 0, usersInRequest);
					usersSynced += usersInRequest;
					usersInRequest = 0;
					if (!_batchFailed)
					{
						CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Processing(usersSynced, 0));
					}
				}
			}

			// The partial batch still sends the whole five-slot array, so its trailing slots are
			// null (for 12 users, slots 2 to 4).
			if (usersInRequest > 0)
			{
				await SyncToServerAndDatabase(currentRequestUsers);
				usersSynced += usersInRequest;
				if (!_batchFailed)
				{
					CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Processing(usersSynced, 0));
				}
			}

			if (!_batchFailed)
			{
				CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Successful("Finished"));
			}
		}

		/// <summary>
		/// Sends one batch and, only if the reply contains "OK", updates each user's
		/// LastPastUserDataUpdate in a transaction. Failures are recorded and not rethrown, so
		/// SyncData moves on to the next batch.
		/// </summary>
		private Task SyncToServerAndDatabase(IEnumerable<PastDataUser> pastDataUsers)
		{
			return _sessionWrapper.RunInSessionAsync(async (factory) =>
			{
				UserDao userDao = factory.Get<UserDao>();
				try
				{
					var syncResult = await _syncService.Sync(pastDataUsers).ExecuteAsync();
					// Any reply without "OK" counts as a failure, and no local user in the batch
					// is updated.
					if (!syncResult.Contains("OK"))
					{
						_batchFailed = true;
						CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Failed(new Exception("Got an unexpected response from the server when trying to sync past data " +
																								"users: " + syncResult)));
						return;
					}

					await userDao.RunInTransactionAsync(TransactionFlags.AllowReadOnly, () =>
					{
						foreach (var pastDataUser in pastDataUsers)
						{
							// The first null slot marks the end of a partial batch.
							if (pastDataUser == null)
							{
								break;
							}
							var user = userDao.GetById(pastDataUser.UserId);
							// Users with no sets are stamped with DateTime.MinValue.
							user.LastPastUserDataUpdate = pastDataUser.LastWorkout.Date;
							userDao.SaveOrUpdate(user);
						}
						return Task.FromResult(true);
					});
				}
				catch (Exception ex)
				{
					_batchFailed = true;
					CloudLogging.Work.SetStatus(_categoryKey, StatusDetails.Failed(ex));
					OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("Past Data Syncing Error",
						new Exception("Past Data Syncing Error for: " + JsonConvert.SerializeObject(pastDataUsers, Formatting.Indented), ex)), _badSyncErrorsSentOptions);
				}
			});
		}

		public event EventHandler<NotifyExceptionEventArgs> OnException;
	}
}
