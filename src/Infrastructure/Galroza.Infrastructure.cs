/*
 * Defines the Prism plumbing that the application's modules share. It holds two global composite
 * commands, the names of four UI regions, a switch that changes UI-thread event delivery, and the
 * pub/sub event types that modules publish and subscribe to. Most events carry no payload. Others
 * carry a typed payload such as a User, Routine, ExerciseSet or status value. The status enum and
 * the key constants give callers one agreed set of values and strings to compare against.
 */
namespace Galroza.Infrastructure
{
    using Galroza.Data.Domain;
    using Galroza.Services.ForceCell.Model;
    using global::Prism.Commands;
    using global::Prism.Events;
    using System.Collections.Generic;
    
    /// <summary>
    /// These are single shared instances. A module registers its own child commands on them, so
    /// that executing the composite runs every registered child, and CanExecute is true only while
    /// all registered children can execute.
    /// </summary>
    public static class ApplicationCommands
    {
        public static CompositeCommand CloseStatusCommand = new CompositeCommand();
        public static CompositeCommand CloseCloudStatusCommand = new CompositeCommand();
    }

    public static class RegionNames
    {
        /// <summary>
        /// Each value matches its field name. Region registration and view injection must use these
        /// exact strings, or the view will not reach the region.
        /// </summary>
        public static readonly string HardwareStatusIconsRegion = "HardwareStatusIconsRegion";
        public static readonly string HardwareStatusDetailsRegion = "HardwareStatusDetailsRegion";
        public static readonly string CloudStatusIconsRegion = "CloudStatusIconsRegion";
        public static readonly string CloudStatusDetailsRegion = "CloudStatusDetailsRegion";
    }
}


namespace Galroza.Infrastructure.Extensions
{
    using global::Prism.Events;
    
    public static class EventAggregatorExtensions
    {
        /// <summary>
        /// Null means no override is in force. In that case MakeSafe returns each option unchanged.
        /// </summary>
        private static ThreadOption? _uiOverride;

        /// <summary>
        /// The property is set-only, so callers can change the override but cannot read it back.
        /// Assigning null turns the substitution off again.
        /// </summary>
        public static ThreadOption? UiOverride
        {
            set { _uiOverride = value; }
        }

        /// <summary>
        /// Only UIThread is ever replaced. For example, with UiOverride set to PublisherThread,
        /// UIThread becomes PublisherThread while BackgroundThread passes through unchanged. With
        /// no override set, UIThread is returned as it is.
        /// </summary>
        public static ThreadOption MakeSafe(this ThreadOption option)
        {
            if (option == ThreadOption.UIThread && _uiOverride.HasValue)
            {
                return _uiOverride.Value;
            }
            return option;
        }
    }
}


namespace Galroza.Infrastructure.Events
{
    using Galroza.Data.Domain;
    using Galroza.Services.ForceCell.Model;
    using global::Prism.Events;
    using System.Collections.Generic;
    
    /// <summary>
    /// A payload-less event works as a plain signal. Subscribers act on the notice alone, and
    /// publishers call Publish with no argument.
    /// </summary>
    public class MachineTypeReady : PubSubEvent
    {
        public MachineTypeReady() { }
    }

    public class MailOutStragglingMessages : PubSubEvent
    {
        public MailOutStragglingMessages() { }
    }

    public class ChooseMachineType : PubSubEvent
    {
        public ChooseMachineType() { }
    }

    public class ReadyToPerformSyncCycle : PubSubEvent
    {
        public ReadyToPerformSyncCycle() { }
    }

    public class EndedRoutine : PubSubEvent
    {
        public EndedRoutine() { }
    }

    public class NextAfterExercise : PubSubEvent
    {
        public NextAfterExercise() { }
    }
    
    public class BackFromExercise : PubSubEvent
    {
        public BackFromExercise() { }
    }
    
    public class BeganEditingRoutine : PubSubEvent
    {
        public BeganEditingRoutine() { }
    }
    
    public class InstallControllerDriver : PubSubEvent
    {
        public InstallControllerDriver() { }
    }
    
    public class ReadyForWorkoutSummary : PubSubEvent
    {
        public ReadyForWorkoutSummary() { }
    }
    
    /// <summary>
    /// The payload is the ExerciseSet passed to Publish, which each subscriber receives.
    /// </summary>
    public class ReadyForSummaryExerciseScreen : PubSubEvent<ExerciseSet>
    {
        public ReadyForSummaryExerciseScreen() { }
    }
    
    public class ReadyForRoutineScreen : PubSubEvent
    {
        public ReadyForRoutineScreen() { }
    }

    public class ReadyForExerciseScreen : PubSubEvent<ExerciseType>
    {
        public ReadyForExerciseScreen() { }
    }
    
    public class ReadyForHomeScreen : PubSubEvent
    {
        public ReadyForHomeScreen() { }
    }

    public class ReadyForDashboard : PubSubEvent
    {
        public ReadyForDashboard() { }
    }
    
    public class BackFromRoutineScreen : PubSubEvent
    {
        public BackFromRoutineScreen() { }
    }

    /// <summary>
    /// RoutineNeedsSaving and RoutineScreenFinished both carry a Routine. Subscribers therefore
    /// tell the two apart only by event type.
    /// </summary>
    public class RoutineNeedsSaving : PubSubEvent<Routine>
    {
        public RoutineNeedsSaving() { }
    }

    public class RoutineScreenFinished : PubSubEvent<Routine>
    {
        public RoutineScreenFinished() { }
    }

    public class CurrentSessionEnded : PubSubEvent
    {
        public CurrentSessionEnded() { }
    }
    
    public class NewClientSignUpFinished : PubSubEvent
    {
        public NewClientSignUpFinished() { }
    }
    
    public class CanceledMultiUserSelect : PubSubEvent
    {
        public CanceledMultiUserSelect() { }
    }
    
    public class UserSelected : PubSubEvent<User>
    {
        public UserSelected() { }
    }

    public class UserIsLoggedIn : PubSubEvent
    {
        public UserIsLoggedIn() { }
    }
    
    public class WantSingleUserSession : PubSubEvent
    {
        public WantSingleUserSession() { }
    }
    
    public class WantMultiUserSession : PubSubEvent
    {
        public WantMultiUserSession() { }
    }
    
    public class BackFromSingleUserSession : PubSubEvent
    {
        public BackFromSingleUserSession() { }
    }
    
    public class BackFromMultiUserSession : PubSubEvent
    {
        public BackFromMultiUserSession() { }
    }
    
    public class CanceledAddUser : PubSubEvent
    {
        public CanceledAddUser() { }
    }
    
    public class AddSessionFromUser : PubSubEvent<User>
    {
        public AddSessionFromUser() { }
    }
    
    public class ExerciseStarted : PubSubEvent
    {
        public ExerciseStarted() { }
    }
    
    public class ExerciseFinished : PubSubEvent
    {
        public ExerciseFinished() { }
    }
    
    public class ExerciseCancelled : PubSubEvent
    {
        public ExerciseCancelled() { }
    }
    
    /// <summary>
    /// The payload is a plain string rather than a User.
    /// </summary>
    public class MultipleUsersExistWithSameName : PubSubEvent<string>
    {
        public MultipleUsersExistWithSameName() { }
    }

    public class SingleUserLoggedIn : PubSubEvent<User>
    {
        public SingleUserLoggedIn() { }
    }
    
    /// <summary>
    /// Unlike SingleUserLoggedIn, this event delivers a whole list of users in one publish.
    /// </summary>
    public class MultipleUsersLoggedIn : PubSubEvent<List<User>>
    {
        public MultipleUsersLoggedIn() { }
    }
    
    public class InitializingUserSession : PubSubEvent<User>
    {
        public InitializingUserSession() { }
    }
    
    public class ShowHardwareBox : PubSubEvent
    {
        public ShowHardwareBox() { }
    }
    
    public class InitializeCommunications : PubSubEvent
    {
        public InitializeCommunications() { }
    }

    public class AllCloudServicesRegistered : PubSubEvent
    {
        public AllCloudServicesRegistered() { }
    }
    
    public class InitOpsNotification : PubSubEvent
    {
        public InitOpsNotification() { }
    }

    public class CloudSupportInitialized : PubSubEvent
    {
        public CloudSupportInitialized() { }
    }
    
    /// <summary>
    /// The payload is the new EstopStatus value, carried as the event argument.
    /// </summary>
    public class EstopStatusChanged : PubSubEvent<EstopStatus>
    {
        public EstopStatusChanged() { }
    }

    public class ShowLocalSignUpDisabled : PubSubEvent<SignupDisabledReason>
    {
        public ShowLocalSignUpDisabled() { }
    }
}

namespace Galroza.Infrastructure
{
    /// <summary>
    /// Several names are aliases that share a numeric value. Okay, Ok and Available all equal 0,
    /// for example, so they cannot appear as separate switch case labels, and ToString on a shared
    /// value may return any of its names.
    /// </summary>
    public enum IconStatus
    {
        WorkingAsExpected = 0,

        Warning = 1,

        Error = 2,

        Connecting = 3,

        NotInUse = 4,

        Unknown = 5,

        Okay = WorkingAsExpected,

        Ok = WorkingAsExpected,

        Available = WorkingAsExpected,

        Caution = Warning,

        InProgress = Connecting,

        /// <summary>
        /// Offline equals Connecting (3), not Error (2). A test for Offline therefore also matches
        /// Connecting and InProgress.
        /// </summary>
        Offline = Connecting,

        /// <summary>
        /// NotApplied and Unavailable both equal Error (2), so any check against Error also accepts
        /// them.
        /// </summary>
        NotApplied = Error,

        Unavailable = Error,

        Disconnected = NotInUse,

        /// <summary>
        /// Idle has its own value, 6. It is the only status name above Unknown and has no alias.
        /// </summary>
        Idle = 6,
    }
    
    public static class PrismConstants
    {
        public const string HomeFindingInterventionWizardKey = "homeFinding";
        public const string RemoteInterventionWizardKey = "remote";
        public const string MachineConstraintsRangeKey = "machineConstraints";
        public const string DataSyncCloudConfigKey = "datasync";
        /// <summary>
        /// MachineCloudConfigKey and MachineDataServiceInitializerKey hold the same string.
        /// Wherever keys are compared as strings, the two match each other.
        /// </summary>
        public const string MachineCloudConfigKey = "machine";
        public const string MachineDataServiceInitializerKey = "machine";
    }

    /// <summary>
    /// This is the payload type of the ShowLocalSignUpDisabled event. Subscribers can tell a
    /// missing cloud setup (0) apart from an offline computer (1).
    /// </summary>
    public enum SignupDisabledReason
    {
        CloudNotSetup = 0,

        ComputerIsOffline = 1,
    }
}
