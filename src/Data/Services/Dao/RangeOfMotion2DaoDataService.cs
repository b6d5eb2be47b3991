/*
 * Reads, creates and saves ranges of motion for one user loaded at construction, with queries
 * scoped to that user and to the machine and exercise of the given set. Saves fill in the user,
 * machine id and location when these are unset, write through the dao and publish
 * RangeOfMotionSaved. CreateRangeOfMotion only builds the object; SaveRangeOfMotion is what stores
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Data.Events;
using Galroza.Util;
using Galroza.Util.Extensions;
using Prism.Events;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Used for Range of motion during exerises, when using server websocket. Uses Daos and SessionWrapper.
    /// </summary>
    public class RangeOfMotion2DaoDataService : BaseDaoDataService<RangeOfMotion2Dao, RangeOfMotion2, int>, IRangeOfMotionDataService
    {
        private readonly IEventAggregator _eventAggregator;
        private MachineOptions Options { get; }
        private User User { get; }
        public RangeOfMotion2DaoDataService(SessionWrapper wrapper, int userId, MachineOptions options, IEventAggregator eventAggregator) : base(wrapper)
        {
            _eventAggregator = eventAggregator;
            var userDao = DaoFactory.Get<UserDao>();
            // The user is loaded once in a transaction and kept for the life of the service.
            User = userDao.RunInTransaction(() => userDao.GetById(userId));
            Options = options;
        }

        /// <inheritdoc/>
        public List<RangeOfMotion2> GetRangesThatMatchRange(IWorksWithRangeOfMotion2 set, RangeType rangeType, decimal startPosition, decimal endPosition)
        {
            return RunWrapped(dao => dao.GetRangesOfMotionThatMatchRange(User, set.MachineGuid, set.Exercise, rangeType, startPosition, endPosition));
        }

        /// <inheritdoc/>
        public Task SaveRangeOfMotion(RangeOfMotion2 rangeOfMotion)
        {
            return RunWrapped(dao => {
                // && binds before ||, so the user is replaced when it is null, or when it has the
                // same Id as the loaded User but is a different instance. If the loaded User has
                // Id 5, another object with Id 5 is swapped for it, while a user with Id 9 is
                // kept.
                if (rangeOfMotion.User == null || rangeOfMotion.User.Id == User.Id && !ReferenceEquals(rangeOfMotion.User, User))
                {
                    rangeOfMotion.User = User;
                }
                if (rangeOfMotion.MachineGuid == null && (Options.MachineGuid != null))
                {
                    rangeOfMotion.MachineGuid = Options.MachineGuid;
                }
                // Here 0 is the unset location, not -1 as for exercise sets.
                if (rangeOfMotion.LocationId == 0 && (Options.LocationId != 0))
                {
                    rangeOfMotion.LocationId = Options.LocationId;
                }
                dao.SaveOrUpdate(rangeOfMotion);
                // Published only after SaveOrUpdate returns, within the wrapped call.
                _eventAggregator.GetEvent<RangeOfMotionSaved>().Publish();
                return Task.FromResult(true);
            });
        }

        /// <inheritdoc/>
        public List<RangeOfMotion2> GetRangesOfMotion(IWorksWithRangeOfMotion2 set, RangeType rangeType)
        {
            return RunWrapped(dao => dao.GetRangesOfMotion(User, set.MachineGuid, set.Exercise, rangeType));
        }

        /// <inheritdoc/>
        public RangeOfMotion2 CreateRangeOfMotion(IWorksWithRangeOfMotion2 set, RangeType rangeType, decimal startPosition, decimal endPosition, DateTime dateCreated)
        {
            // Builds without saving, with a fresh CloudId; a null MachineGuid taken from the set
            // is filled from the options later by SaveRangeOfMotion.
            return new RangeOfMotion2
            {
                User = User,
                CloudId = GuidUtil.CreateGuid(),
                MachineGuid = set.MachineGuid,
                LocationId = set.LocationId,
                RangeType = rangeType.Description(),
                Exercise = set.Exercise,
                StartPosition = startPosition,
                EndPosition = endPosition,
                DateCreated = dateCreated,
                Confirmed = true // Since this was done during an exercise it should always be confirmed
            };
        }
    }
}
