/*
 * Queries range-of-motion records by user and other keys. Lookups match by cloud id or by machine,
 * exercise and range type, or fuzzily by start and end positions within a fixed tolerance. A
 * DateSynced of DateTime.MinValue marks a record that has not been synced, which drives the
 * sync-date and pending-sync queries.
 */
using Galroza.Data.Domain;
using Galroza.Data.Services;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Util.Extensions;

namespace Galroza.Data.Dao
{
    public class RangeOfMotion2Dao : AbstractNHibernateDao<RangeOfMotion2, int>
    {
        public RangeOfMotion2Dao()
        {
        }

        public RangeOfMotion2 GetByCloudId(User user, string cloudId)
        {
            // Returns null when nothing matches; with several matches, which one comes back is
            // unspecified because there is no ordering.
            return LinqQuery().FirstOrDefault(r => r.User == user && r.CloudId == cloudId);
        }
        
        public List<RangeOfMotion2> GetRangesOfMotion(User user, string machineGuid, ExerciseType exerciseType, RangeType rangeType)
        {
            return LinqQuery().Where(r => r.User == user && 
                                          r.MachineGuid == machineGuid && 
                                          r.Exercise == exerciseType && 
                                          r.RangeType ==  rangeType.Description()).ToList();
        }

        public List<RangeOfMotion2> GetRangesOfMotionThatMatchRange(User user, string machineGuid, ExerciseType exerciseType, RangeType rangeType, decimal startPosition, decimal endPosition)
        {
            // Tolerance applied to both ends: for start 0.30 and end 0.80, an existing start in
            // 0.25–0.35 with an existing end in 0.75–0.85 matches.
            const decimal settingRangePosition = 0.05M;

            return LinqQuery().Where(r => r.User == user &&
                                          r.MachineGuid == machineGuid &&
                                          r.Exercise == exerciseType &&
                                          r.RangeType == rangeType.Description() &&
                                            //the existing routine fits within a buffered range of the routines trying to be saved
                                          ((r.StartPosition >= (startPosition - settingRangePosition) &&
                                          r.StartPosition <= (startPosition + settingRangePosition) &&
                                          r.EndPosition >= (endPosition - settingRangePosition) &&
                                          r.EndPosition <= (endPosition + settingRangePosition)) ||
                                           //the routines trying to be saved fit withing a buffered range of the existing routine
                                           (r.EndPosition >= (startPosition - settingRangePosition) &&
                                            r.EndPosition <= (startPosition + settingRangePosition) &&
                                            r.StartPosition >= (endPosition - settingRangePosition) &&
                                            r.StartPosition <= (endPosition + settingRangePosition))))
                                            .ToList();
        }

        public DateTime GetLatestDownloadDate(User user)
        {
            // For a user with no records, FirstOrDefault yields DateTime.MinValue, the same value
            // that marks an unsynced record.
            return LinqQuery().Where(rom => rom.User == user).OrderByDescending(rom => rom.DateSynced).Select(rom => rom.DateSynced).FirstOrDefault();
        }

        public IReadOnlyList<RangeOfMotion2> GetRangesThatNeedSyncing()
        {
            // Only unsynced records whose user has a CloudId are returned, ordered by user, then
            // creation time, then Id, so each user's records come out together and in a stable
            // order.
            return LinqQuery().Where(rom => rom.DateSynced == DateTime.MinValue && rom.User.CloudId != null).OrderBy(rom => rom.User).ThenBy(rom => rom.DateCreated).ThenBy(rom => rom.Id).ToList(); 
        }

        public IReadOnlyList<RangeOfMotion2> GetRangesForUserThatNeedSyncing(User user)
        {
            // Same unsynced filter, limited to one user and without the CloudId requirement.
            return LinqQuery().Where(rom => rom.DateSynced == DateTime.MinValue && rom.User == user).OrderBy(rom => rom.User).ThenBy(rom => rom.DateCreated).ThenBy(rom => rom.Id).ToList();
        }
    }
}
