/*
 * Converts between local ExerciseSet entities and CloudExerciseSet transfer objects.
 * ToCloudExerciseSet flattens a local set for upload, base64-encoding its serialized graph data.
 * ApplyCloudDataToSet writes a downloaded set onto a local entity, resolving the user, comparison
 * set and range of motion through DAOs. GetSetsThatMatch returns the local sets a cloud set should
 * update, or one new unsaved set if none match. PrepareForMessage produces a copy with its graph
 * data removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.CustomType;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.ExerciseSets.CloudService
{
    public static class ExerciseSetSerializerExtensions
    {
        /// <summary>
        /// exerciseSet.User is dereferenced for CloudUserId, so a set without a User throws here.
        /// ComparisonCloudId prefers the stored ID, falls back to the linked ComparisonSet's
        /// CloudId, and is null if both are absent. ClientSchemaVersion is the same constant for
        /// every set.
        /// </summary>
        public static CloudExerciseSet ToCloudExerciseSet(this ExerciseSet exerciseSet)
        {
            var cloudSet = new CloudExerciseSet
            {
                CloudId = exerciseSet.CloudId,
                CloudUserId = exerciseSet.User.CloudId,
                ElapsedSeconds = exerciseSet.ElapsedSeconds,
                Exercise = exerciseSet.Exercise,
                ExerciseDate = exerciseSet.ExerciseDate,
                Intensity = exerciseSet.Intensity,
                LastCloudUpdate = exerciseSet.LastCloudUpdate,
                LastLocalUpdate = exerciseSet.LastUpdate,
                LocationId = exerciseSet.LocationId,
                MachineGuid = exerciseSet.MachineGuid,
                MachineType = exerciseSet.MachineType,
                MaxLoad = exerciseSet.MaxLoad,
                Notes = exerciseSet.Notes,
                Protocol = exerciseSet.Protocol,
                ProtocolParameter = exerciseSet.ProtocolParameter,
                SessionId = exerciseSet.Session,
                Speed = exerciseSet.Speed,
                SerializedGraphData = Convert.ToBase64String(exerciseSet.DetailedData.Serialize()),
                ComparisonCloudId = exerciseSet.ComparisonCloudId ?? exerciseSet.ComparisonSet?.CloudId,
                RepScheme = exerciseSet.RepScheme,
                RepSchemeData = exerciseSet.SerializedRepSchemeData,
                ExerciseEventData = exerciseSet.SerializedEventStreamData,
                ClientSchemaVersion = 19,
                HardwareRevision = exerciseSet.HardwareRevision,
                MotionControllerEnabled = exerciseSet.MotionControllerEnabled,
                RomCloudId = exerciseSet.RomCloudId,
                MaxAlgorithm = exerciseSet.MaxAlgorithm,
                ConcentricMax = exerciseSet.ConcentricMax,
                EccentricMax = exerciseSet.EccentricMax,
                HideFromStats = exerciseSet.HideFromStats,
            };

            return cloudSet;
        }

        /// <summary>
        /// Only SessionId and CloudId come from the cloud set. The other fields keep their
        /// constructor defaults until ApplyCloudDataToSet fills them.
        /// </summary>
        private static ExerciseSet CreateBlankSetFromCloudSet(this CloudExerciseSet cloudSet)
        {
            var blankSet = new ExerciseSet(cloudSet.SessionId)
            {
                CloudId = cloudSet.CloudId,
                IsOriginal = false // this has to be an inserted set
            };
            return blankSet;
        }

        /// <summary>
        /// Overwrites every mapped field on setToUpdate; SessionId, IsOriginal and the local update
        /// time are left as they were. Empty or null graph text clears DetailedData to null instead
        /// of decoding. User is assigned before the range-of-motion lookup because that lookup
        /// reads setToUpdate.User. What a lookup stores when no record matches depends on the DAO.
        /// </summary>
        public static void ApplyCloudDataToSet(this CloudExerciseSet cloudExerciseSet, ExerciseSet setToUpdate, UserDao userDao, ExerciseSetDao setDao, RangeOfMotion2Dao rom2Dao)
        {
            setToUpdate.CloudId = cloudExerciseSet.CloudId;
            setToUpdate.DetailedData = string.IsNullOrEmpty(cloudExerciseSet.SerializedGraphData)
                                            ? null
                                            : Convert.FromBase64String(cloudExerciseSet.SerializedGraphData).DeserializeAsGraphData();
            setToUpdate.ElapsedSeconds = cloudExerciseSet.ElapsedSeconds;
            setToUpdate.Exercise = cloudExerciseSet.Exercise;
            setToUpdate.ExerciseDate = cloudExerciseSet.ExerciseDate;
            setToUpdate.Intensity = cloudExerciseSet.Intensity;
            setToUpdate.LastCloudUpdate = cloudExerciseSet.LastCloudUpdate;
            setToUpdate.LocationId = cloudExerciseSet.LocationId;
            setToUpdate.MachineGuid = cloudExerciseSet.MachineGuid;
            setToUpdate.MachineType = cloudExerciseSet.MachineType;
            setToUpdate.MaxLoad = cloudExerciseSet.MaxLoad;
            setToUpdate.Notes = cloudExerciseSet.Notes;
            setToUpdate.Protocol = cloudExerciseSet.Protocol;
            setToUpdate.ProtocolParameter = cloudExerciseSet.ProtocolParameter;
            setToUpdate.Speed = cloudExerciseSet.Speed;
            setToUpdate.User = userDao.GetByCloudId(cloudExerciseSet.CloudUserId);
            setToUpdate.ComparisonCloudId = cloudExerciseSet.ComparisonCloudId;
            setToUpdate.ComparisonSet = setDao.GetByCloudId(cloudExerciseSet.ComparisonCloudId);
            setToUpdate.RepScheme = cloudExerciseSet.RepScheme;
            setToUpdate.SerializedRepSchemeData = cloudExerciseSet.RepSchemeData;
            setToUpdate.SerializedEventStreamData = cloudExerciseSet.ExerciseEventData;
            setToUpdate.HardwareRevision = cloudExerciseSet.HardwareRevision;
            setToUpdate.MotionControllerEnabled = cloudExerciseSet.MotionControllerEnabled;
            setToUpdate.RomCloudId = cloudExerciseSet.RomCloudId;
            setToUpdate.RangeOfMotion2 = rom2Dao.GetByCloudId(setToUpdate.User, setToUpdate.RomCloudId);
            setToUpdate.MaxAlgorithm = cloudExerciseSet.MaxAlgorithm;
            setToUpdate.ConcentricMax = cloudExerciseSet.ConcentricMax;
            setToUpdate.EccentricMax = cloudExerciseSet.EccentricMax;
            setToUpdate.HideFromStats = cloudExerciseSet.HideFromStats;
        }

        /// <summary>
        /// The DAO receives the cloud ID, local ID, machine GUID and matchGuidLocalId flag. The
        /// returned list is never empty: with no match it holds one blank set carrying the cloud ID
        /// and session.
        /// </summary>
        public static List<ExerciseSet> GetSetsThatMatch(this CloudExerciseSet cloudExerciseSet, ExerciseSetDao setDao, bool matchGuidLocalId = false)
        {
            var setsToUpdate = setDao.GetSetsThatMatchCloudSet(cloudExerciseSet.CloudId, cloudExerciseSet.LocalId,
                                                                   cloudExerciseSet.MachineGuid, matchGuidLocalId);

            if (!setsToUpdate.Any()) return new List<ExerciseSet> { CreateBlankSetFromCloudSet(cloudExerciseSet) };

            return setsToUpdate;
        }

        /// <summary>
        /// Only SerializedGraphData is cleared on the copy; every other field is taken from
        /// ShallowClone.
        /// </summary>
        public static CloudExerciseSet PrepareForMessage(this CloudExerciseSet cloudExerciseSet)
        {
            var cloneForMessage = cloudExerciseSet.ShallowClone();
            cloneForMessage.SerializedGraphData = null;

            return cloneForMessage;
        }
    }
}
