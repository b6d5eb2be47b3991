/*
 * Carries one exercise set in the shape exchanged with the cloud service: identifiers on both
 * sides, machine and exercise details, measured results, serialized graph, rep and event data, and
 * update timestamps. Local sets are converted into this shape for upload in batches. On download,
 * its LastCloudUpdate is compared with the stored set's LastCloudUpdate to decide whether the
 * cloud data is applied.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Model;

namespace Galroza.Services.DataSync.ExerciseSets.CloudService
{
    public class CloudExerciseSet
    {
        // ReSharper disable InconsistentNaming

        public int LocalId { get; set; } 
        /// <summary>
        /// CloudId identifies the set in the cloud, while LocalId is its id in this machine's
        /// database.
        /// </summary>
        public string CloudId { get; set; }
        public string CloudUserId { get; set; }
        public MachineType MachineType { get; set; }
        public string MachineGuid { get; set; }
        public int LocationId { get; set; }
        public ExerciseType Exercise { get; set; }
        public double MaxLoad { get; set; }
        public double Intensity { get; set; }
        public DateTime ExerciseDate { get; set; }
        public DateTime LastLocalUpdate { get; set; }
        public DateTime LastCloudUpdate { get; set; }
        public long SessionId { get; set; }
        public double ElapsedSeconds { get; set; }
        public int ProtocolParameter { get; set; }
        public ProtocolType Protocol { get; set; }
        public string Notes { get; set; }
        public int Speed { get; set; }
        public string SerializedGraphData { get; set; }
        /// <summary>
        /// Links to another set by that set's cloud id; Syncer fills it from the local comparison
        /// set once that set has a cloud id.
        /// </summary>
        public string ComparisonCloudId { get; set; }
        public int ComparisonLocalId { get; set; }
        public HardwareRevision HardwareRevision { get; set; }
        public bool MotionControllerEnabled { get; set; }
        
        public string RepScheme { get; set; }
        public string RepSchemeData { get; set; }
        public string ExerciseEventData { get; set; }

        public int ClientSchemaVersion { get; set; }
        public string RomCloudId { get; set; }
        //Leaving the data as nullable allows for clients who don't know about this data to leave it empty, rather 
        //than sending back a 0 which could screw things up as we perform cloud / client syncs
        public int? MaxAlgorithm { get; set; }
        public double? ConcentricMax { get; set; }
        public double? EccentricMax { get; set; }

        public bool HideFromStats { get; set; }

        /// <summary>
        /// MemberwiseClone copies each property value into a new instance; reference-typed
        /// properties are shared with the source, not copied.
        /// </summary>
        public CloudExerciseSet ShallowClone()
        {
            return (CloudExerciseSet)MemberwiseClone();
        }
    }
}
