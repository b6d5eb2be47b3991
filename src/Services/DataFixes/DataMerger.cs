/*
 * Moves every exercise set from one user to another, then soft-deletes the source user. Both HQL
 * updates run in one session from the injected SessionWrapper.
 */
using System.Collections.Generic;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataFixes
{
	public class DataMerger
	{
		private readonly SessionWrapper _sessionWrapper;

		public DataMerger(SessionWrapper sessionWrapper)
		{
			_sessionWrapper = sessionWrapper;
		}

		public void MergeAccounts(User mergeFrom, User mergeTo)
		{
			_sessionWrapper.RunInSession(
				f =>
					{
						var userDao = f.Get<UserDao>();
						var exerciseDao = f.Get<ExerciseSetDao>();

						exerciseDao.HqlUpdate("UPDATE ExerciseSet SET User = :newUser WHERE User = :oldUser",
							new Dictionary<string, object> { { "oldUser", mergeFrom }, { "newUser", mergeTo } }
							);

						// Matches the source user by Id and sets Deleted instead of removing the
						// row, so the user record stays and is stamped with local time.
						userDao.HqlUpdate("UPDATE User SET ModifyDate = :now, Deleted = true WHERE Id = :oldUser",
							new Dictionary<string, object> { { "now", System.DateTime.Now }, { "oldUser", mergeFrom.Id } }
							);
					});
		}
	}
}
