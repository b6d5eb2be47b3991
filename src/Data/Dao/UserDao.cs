/*
 * Queries and updates User rows through LinqQuery, CreateHqlQuery and SaveOrUpdate from
 * AbstractNHibernateDao. It looks users up by client or cloud id. Its name searches try every
 * split of a typed name into first and last parts. It finds users that share a creation date or
 * cloud id, and picks out users whose data changed after their last past-data update. The name
 * searches and GetSyncedCloudIds skip soft-deleted users; the other lookups do not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Domain;
using NHibernate;
using NHibernate.Type;

namespace Galroza.Data.Dao
{
    public class UserDao : AbstractNHibernateDao<User, int>
    {
        public UserDao()
        {
        }

        public UserDao(ISession session) : base(session)
        {
        }

        /// <summary>
        /// A null clientId returns null without a query; otherwise it returns the first match, in
        /// no set order.
        /// </summary>
        public User GetUserByClientId(string clientId)
        {
            if (clientId == null)
            {
                return null;
            }
            
            return LinqQuery().FirstOrDefault(u => u.ClientId == clientId);
        }

        /// <summary>
        /// Splits the name at each space from the left and returns the users of the first split
        /// that matches. For "Mary Ann Smith", it tries first "Mary" with last "Ann Smith", then
        /// "Mary Ann" with "Smith".
        /// </summary>
        public IList<User> GetUsersWithName(string name)
        {
            // A name without a space returns null, while a name that matches nobody returns an
            // empty list.
            if (!name.Contains(' '))
            {
                // Don't bother.
                return null;
            }
            
            string[] bits = name.Split(' ');

            // Stops one short of the last piece, so the last name is never empty.
            for (int numForFirstName = 0; numForFirstName < bits.Length - 1; numForFirstName++)
            {
                string firstName = string.Join(" ", bits.Take(numForFirstName + 1)).Trim();
                string lastName = string.Join(" ", bits.Skip(numForFirstName + 1)).Trim();

                // Contains in the database only narrows the rows. The in-memory Where then
                // requires exact equality after trimming the stored names, so "Mary " still
                // matches "Mary".
                List<User> users = LinqQuery().Where(u => u.FirstName.Contains(firstName)
                                                                && u.LastName.Contains(lastName) && u.Deleted == false)
                                                        .AsEnumerable()
                                                        .Where(u => u.FirstName?.Trim() == firstName && u.LastName?.Trim() == lastName)
                                                        .Select(u =>
                                                        {
                                                            // Trims the names on the loaded User objects
                                                            // themselves, not on copies.
                                                            u.FirstName = u.FirstName?.Trim();
                                                            u.LastName = u.LastName?.Trim();

                                                            return u;
                                                        })
                                                        .ToList();

                if (users.Any())
                {
                    return users;
                }
            }

            return new List<User>();
        }

        /// <summary>
        /// Prefix search on first name, and on last name too when the input has spaces, compared in
        /// upper case.
        /// </summary>
        public IEnumerable<User> GetUsersThatNameStartsWith(string startsWith)
        {
            IEnumerable<User> SinglePartStartsWith(string singleStartsWith) 
                => LinqQuery().Where(u => u.FirstName.ToUpper().StartsWith(singleStartsWith.ToUpper()) && u.Deleted == false)
                              .OrderBy(u => u.FirstName)
                              .ToList();
            
            if (!startsWith.Contains(' '))
            {
                return SinglePartStartsWith(startsWith);
            }
            
            // For "Jo Sm" it tries first "Jo" with last "Sm", then "Jo Sm" with an empty last
            // part.
            string[] bits = startsWith.Split(' ');
            int numBits = bits.Length;

            List<User> matchingUsers = new List<User>();
            
            for (int i = 1; i <= numBits; i ++)
            {
                string firstNameBit = string.Join(" ", bits.Take(i));
                string lastNameBit = string.Join(" ", bits.Skip(i));

                // The whole input has become the first-name prefix. The combined query below still
                // runs after this, and results are appended with no removal of repeats, so one
                // user can appear more than once.
                if (string.IsNullOrEmpty(lastNameBit))
                {
                    matchingUsers.AddRange(SinglePartStartsWith(firstNameBit));
                }

                var userSet = LinqQuery().Where(u => (u.FirstName.ToUpper() == firstNameBit.ToUpper() 
                                                        && u.LastName.ToUpper().StartsWith(lastNameBit.ToUpper()) ||
                                                      u.FirstName.ToUpper().StartsWith(firstNameBit.ToUpper())
                                                        && u.LastName.ToUpper().StartsWith(lastNameBit.ToUpper())) && u.Deleted == false)
                                              .OrderBy(u => u.FirstName)
                                              .ThenBy(u => u.LastName);
                matchingUsers.AddRange(userSet.ToList());
            }

            return matchingUsers;
        }

        public int CountUsersWithClientIdOnly()
        {
            // Needs a non-empty ClientId and both names null or both names empty; one null and one
            // empty name is not counted.
            return LinqQuery().Count(u => (u.ClientId != null && u.ClientId != "") && ((u.FirstName == null && u.LastName == null) ||
                                   (u.FirstName == "" && u.LastName == "")));
        }

        /// <summary>
        ///     Returns a list of users paired with the most recent data time associated with that user.
        /// </summary>
        /// <returns>
        ///     User = user that needs to be synced
        ///     DateTime = the most recent data time between time the user was updated and time data was uploaded.
        /// </returns>
        public IEnumerable<Tuple<User, DateTime>> GetUsersThatNeedPastDataSyncing()
        {
            // For users with no CloudId, groups their exercise sets and keeps users whose latest
            // ExerciseDate is after LastPastUserDataUpdate. A NULL LastPastUserDataUpdate makes
            // the SQL comparison false, so such users drop out.
            IList result = CreateHqlQuery("SELECT u.Id, MAX(u.LastPastUserDataUpdate), MAX(s.ExerciseDate) FROM User u, ExerciseSet s " +
                                                "WHERE u.CloudId IS NULL AND s.User.Id = u.Id " +
                                                "GROUP BY u.Id " +
                                                "HAVING MAX(s.ExerciseDate) > MAX(u.LastPastUserDataUpdate)").List();

            // Column 2 is the latest exercise date; column 1 is not used.
            Dictionary<int, DateTime> idToDatesFromExercise = result.Cast<object[]>()
                                                                    .ToDictionary(obj => (int) obj[0], obj => (DateTime) obj[2]);

            var otherResult = CreateHqlQuery("SELECT Id, ModifyDate FROM User WHERE ModifyDate > LastPastUserDataUpdate AND CloudId IS NULL")
                                  .List();

            // Removes users already found through exercise sets, so their exercise date wins. This
            // also keeps the merge into unifiedDict below from failing on a duplicate key.
            var otherResultFiltered = otherResult.Cast<object[]>()
                                                 .Where(obj => !idToDatesFromExercise.Keys.Contains((int) obj[0]));

            Dictionary<int, DateTime> idToDatesFromUserUpdate = otherResultFiltered.ToDictionary(obj => (int) obj[0], obj => (DateTime) obj[1]);

            if (!idToDatesFromExercise.Any() && !idToDatesFromUserUpdate.Any())
            {
                // Returns early when there is nothing to sync, so the final entity query is
                // skipped.
                return new Tuple<User, DateTime>[0];
            }
            
            var list = new[] {idToDatesFromUserUpdate, idToDatesFromExercise};
            var unifiedDict = list.SelectMany(dict => dict)
                                  .ToDictionary(pair => pair.Key, pair => pair.Value);

            int[] ids = unifiedDict.Keys.ToArray();
            
            // Loads the users and pairs each with its date from unifiedDict.
            return LinqQuery().Where(u => ids.Contains(u.Id))
                              .ToDictionary(u => u.Id, u => u)
                              .Select(p => Tuple.Create(p.Value, unifiedDict[p.Key]));
        }

        public User GetByCloudId(string cloudId)
        {
            if (cloudId == null)
            {
                return null;
            }
            
            // When several users share a cloud id, the one with the highest Id wins.
            return LinqQuery().Where(u => u.CloudId == cloudId)
                              .OrderByDescending(u => u.Id)
                              .FirstOrDefault();
        }

        public bool HasDuplicates()
        {
            // True if any creation date or any cloud id appears on more than one user.
            // COUNT(CloudId) skips NULLs, so users without a cloud id never count as duplicates;
            // "take 1" limits each query to one row.
            return (CreateHqlQuery("SELECT CreateDate FROM User " +
                                                  "GROUP BY CreateDate " +
                                                  "HAVING COUNT(CreateDate) > 1 " +
                                                  "take 1").List<DateTime>().Any() ||
                   CreateHqlQuery("SELECT CloudId FROM User " +
                                  "GROUP BY CloudId " +
                                  "HAVING COUNT(CloudId) > 1 " +
                                  "take 1").List<string>().Any());
        }

        public IEnumerable<DateTime> GetDuplicatedCreationDates()
        {
            return CreateHqlQuery("SELECT CreateDate FROM User " +
                                  "GROUP BY CreateDate " +
                                  "HAVING COUNT(CreateDate) > 1").List<DateTime>();
        }

        /// <summary>
        /// Ordered by date so users sharing a date, as found by GetDuplicatedCreationDates, come
        /// out next to each other.
        /// </summary>
        public IEnumerable<User> GetByCreationDate(IEnumerable<DateTime> dates)
        {
            return LinqQuery().Where(u => dates.Contains(u.CreateDate))
                              .OrderBy(u => u.CreateDate);
        }

        public IEnumerable<string> GetDuplicatedCloudIds()
        {
            return CreateHqlQuery("SELECT CloudId FROM User " +
                                  "GROUP BY CloudId " +
                                  "HAVING COUNT(CloudId) > 1").List<string>();
        }

        public IEnumerable<User> GetAllByCloudId(IEnumerable<string> cloudIds)
        {
            // Ordered so users sharing a cloud id, as found by GetDuplicatedCloudIds, come out
            // next to each other.
            return LinqQuery().Where(u => cloudIds.Contains(u.CloudId))
                              .OrderBy(u => u.CloudId);
        }

        public int CountUsersWithoutCloudId()
        {
            // HQL COUNT returns a long, which is narrowed to int here.
            return (int) CreateHqlQuery("SELECT COUNT(Id) FROM User WHERE CloudId IS NULL")
                    .UniqueResult<long>();
        }

        public List<string> GetSyncedCloudIds()
        {
            return CreateHqlQuery("SELECT CloudId FROM User WHERE CloudId IS NOT NULL AND Deleted = false")
                  .List<string>()
                  .ToList();
        }

        public void SoftDelete(User user)
        {
            // Keeps the row and only sets the flag; the name searches then leave the user out.
            user.Deleted = true;

            SaveOrUpdate(user);
        }
    }
}
