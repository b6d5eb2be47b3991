/*
 * Holds the machine's settings as a bindable object that is serialized into the "options" section
 * of the runtime configuration. Most properties raise change notifications through Prism's
 * SetProperty. Enum properties are written to JSON by name. Helper methods answer common questions
 * about the machine type, the update channel and the cloud parameters. Identification returns a
 * read-only snapshot of the identifying values.
 */
using Galroza.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Prism.Mvvm;

namespace Galroza.Config
{
    /// <summary>
    /// Exposes only the values that identify a machine, with no setters.
    /// </summary>
    public interface IMachineIdentification
    {
        string MachineGuid { get; }
        int LocationId { get; }
        MachineType MachineType { get; }
        HardwareRevision HardwareRevision { get; }
        string UpdateChannel { get; }
    }

    public class MachineOptions : BindableBase, IMachineIdentification
    {
        /// <summary>
        /// These are the backing fields for the properties below. SetProperty compares against them
        /// and raises PropertyChanged only when a value really changes.
        /// </summary>
        private bool _muteSounds;
        private MachineType _machineType;
        private int _locationId;
        private string _machineGuid;
        private string _rememberedPortName;
        private MachineUnit _machineUnit;
        private string _machineGalrozaCode;
        private bool _motionControllerEnabled;
        private string _rememberedMotionController;
        private bool _disableCalibration;
        private bool _disableCrashUploading;
        private bool _verbose;
        private bool _crashOnOperationalErrors;
        private bool _motorControllerIsRs232;
        private bool _notifyOps;

        /// <summary>
        /// Only the machine type, sound muting and remembered port are set explicitly. Every other
        /// property keeps its type's default value.
        /// </summary>
        public static MachineOptions Default() =>
            new MachineOptions
            {
                MachineType = MachineType.Omni,
                MuteSounds = false,
                RememberedPortName = null
            };

        // Properties
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareRevision HardwareRevision { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MachineType MachineType
        {
            get => _machineType;
            set => SetProperty(ref _machineType, value);
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public MachineUnit MachineUnit
        {
            get => _machineUnit;
            set => SetProperty(ref _machineUnit, value);
        }

        /// <summary>
        /// UpdateChannel is an auto-property too, so it also raises no change notification.
        /// </summary>
        public string UpdateChannel { get; set; }

        public string MachineGuid
        {
            get => _machineGuid;
            set => SetProperty(ref _machineGuid, value);
        }

        public int LocationId
        {
            get => _locationId;
            set => SetProperty(ref _locationId, value);
        }

        public string RememberedPortName
        {
            get => _rememberedPortName;
            set => SetProperty(ref _rememberedPortName, value);
        }

        public bool MuteSounds
        {
            get => _muteSounds;
            set => SetProperty(ref _muteSounds, value);
        }

        public string MachineGalrozaCode
        {
            get => _machineGalrozaCode;
            set => SetProperty(ref _machineGalrozaCode, value);
        }

        public bool MotionControllerEnabled
        {
            get => _motionControllerEnabled;
            set => SetProperty(ref _motionControllerEnabled, value);
        }

        public string RememberedMotionController
        {
            get => _rememberedMotionController;
            set => SetProperty(ref _rememberedMotionController, value);
        }

        public bool DisableCalibration
        {
            get => _disableCalibration;
            set => SetProperty(ref _disableCalibration, value);
        }

        public bool DisableCrashUploading
        {
            get => _disableCrashUploading;
            set => SetProperty(ref _disableCrashUploading, value);
        }

        public bool Verbose
        {
            get => _verbose;
            set => SetProperty(ref _verbose, value);
        }

        public bool CrashOnOperationalErrors
        {
            get => _crashOnOperationalErrors;
            set => SetProperty(ref _crashOnOperationalErrors, value);
        }

        public bool MotorControllerIsRs232
        {
            get => _motorControllerIsRs232;
            set => SetProperty(ref _motorControllerIsRs232, value);
        }

        public bool NotifyOps
        {
            get => _notifyOps;
            set => SetProperty(ref _notifyOps, value);
        }

        /// <summary>
        /// This property is fixed at false and is left out of JSON entirely.
        /// </summary>
        [JsonIgnore]
        public bool UsePinAuthentication => false;

        // Methods
        public bool NotDevBox() => UpdateChannel != "devbox";
        public bool IsDevBox() => UpdateChannel == "devbox";
        public bool IsHorizontal() => MachineType == MachineType.Horizontal;
        public bool IsVertical() => MachineType == MachineType.Vertical;
        public bool IsOmni() => MachineType == MachineType.Omni;
        public bool IsMachineTypeSet() => MachineType != MachineType.Unknown;
        public bool IsMachineUnitSet() => MachineUnit != MachineUnit.Unknown;
        /// <summary>
        /// Both 0 and -1 are treated as unset. For example, LocationId 42 returns true and -1
        /// returns false.
        /// </summary>
        public bool HasLocationId() => LocationId != 0 && LocationId != -1;

        /// <summary>
        /// Only null counts as missing here, so empty strings for the code or the GUID still pass.
        /// </summary>
        public bool AreAllCloudParamsSet()
        {
            return HasLocationId() && MachineGalrozaCode != null && MachineGuid != null;
        }

        /// <summary>
        /// The snapshot copies the current values, so later changes to these options do not show
        /// through it.
        /// </summary>
        public IMachineIdentification Identification()
        {
            return new ReadonlyIdentificationInfo(this);
        }

        private class ReadonlyIdentificationInfo : IMachineIdentification
        {
            public ReadonlyIdentificationInfo(IMachineIdentification original)
            {
                MachineGuid = original.MachineGuid;
                LocationId = original.LocationId;
                MachineType = original.MachineType;
                HardwareRevision = original.HardwareRevision;
                UpdateChannel = original.UpdateChannel;
            }

            public string MachineGuid { get; }
            public int LocationId { get; }
            public MachineType MachineType { get; }
            public HardwareRevision HardwareRevision { get; }
            public string UpdateChannel { get; }
        }
    }
}
