/*
 * RevokeConsent first soft-deletes the user by cloud id inside a session and transaction. If that
 * finds no user, it reports success at once. Otherwise it uploads the user's exercise sets and
 * then their ranges of motion through the two syncers, and only after both passes succeed does it
 * hand the hard delete to UserDataDeleter in a fresh session. Every stage writes its outcome to
 * CloudLogging under one DeSync/AllUserData key built from the user's cloud id, and the first
 * failing stage ends the call with a status that names it.
 */
using System;
using System.Threading.Tasks;

using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.Revocation
{
	public class UserConsentRevoker
	{
		private readonly SessionWrapper _wrapper;
		private readonly IItemsSyncer<Data.Domain.ExerciseSet> _setSyncer;
		private readonly IItemsSyncer<Data.Domain.RangeOfMotion2> _romSyncer;
		private readonly UserDataDeleter _deleter;

		public UserConsentRevoker(SessionWrapper wrapper, IItemsSyncer<Data.Domain.ExerciseSet> setSyncer, IItemsSyncer<Data.Domain.RangeOfMotion2> romSyncer, UserDataDeleter deleter)
		{
			_wrapper = wrapper;
			_setSyncer = setSyncer;
			_romSyncer = romSyncer;
			_deleter = deleter;
		}

		/// <summary>
		/// The order matters: the hard delete is reached only after both upload passes return true,
		/// so local data is not removed before it has been uploaded.
		/// </summary>
		public virtual async Task<RevocationStatus> RevokeConsent(string userCloudId)
		{
			var phaseKey = new SyncCategoryKey(SyncDirection.DeSync, SyncItemType.AllUserData, userCloudId);
			CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 1));
			var status = _wrapper.RunInSession(factory =>
			{
				return factory.Get<UserDao>().RunInTransaction(() => SoftDelete(factory, userCloudId));
			});

			// FullyDeleted at this point can only come from SoftDelete finding no user row, so
			// there is nothing left to upload or delete.
			if (status == RevocationStatus.FullyDeleted)
			{
				CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
				return status;
			}

			// The sync passes run outside any session opened by this method, after the soft-delete
			// transaction has already ended.
			var setsSyncingSuccess = await _setSyncer.PerformSyncPass(new SetsForUserFinder(userCloudId));

			if (!setsSyncingSuccess)
			{
				CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Could not upload sets.  Sets uploading failure means we can't remove the user from the system.")));
				return RevocationStatus.SetsSyncPassFailed;
			}

			// Ranges are uploaded only when the sets pass succeeded, so a sets failure leaves
			// ranges untouched.
			var rangesSyncingSuccess = await _romSyncer.PerformSyncPass(new RangesForUserFinder(userCloudId));
			if (!rangesSyncingSuccess)
			{
				CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Could not upload ranges of motion.  Range of Motion uploading failure means we can't remove the user from the system.")));
				return RevocationStatus.RangesSyncPassFailed;
			}

			var success = _wrapper.RunInSession(factory => _deleter.DeleteUserData(factory, userCloudId));
			if (success)
			{
				CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
				return RevocationStatus.FullyDeleted;
			}
			CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("All existing user data was uploaded, but failed deleting user data from the database.")));
			return RevocationStatus.FullDeletionFailed;
		}

		/// <summary>
		/// Runs inside the transaction opened by RevokeConsent; a missing user yields FullyDeleted
		/// and an existing one is soft-deleted and yields SoftDeleted.
		/// </summary>
		private RevocationStatus SoftDelete(IDaoFactory factory, string userCloudId)
		{
			var userDao = factory.Get<UserDao>();
			var user = userDao.GetByCloudId(userCloudId);
			if (user == null)
			{
				//User was already deleted, nothing to do.
				return RevocationStatus.FullyDeleted;
			}
			userDao.SoftDelete(user);
			return RevocationStatus.SoftDeleted;
		}
	}
}
