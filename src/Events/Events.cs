/*
 * Message types for Prism's event aggregator. Most carry no payload and only signal that something
 * happened; PerformUpdateInitiated carries a string and MachineTypeChosen carries the chosen
 * MachineType.
 */
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Prism.Events;

namespace Galroza.Events;

public class SqliteMigrationNeeded : PubSubEvent;

public class ShowReleaseNotes : PubSubEvent;

public class ResettingRememberedMachine : PubSubEvent;

public class ReadyForDataExportScreen : PubSubEvent;

public class ReadyForClientDetailsScreen : PubSubEvent;

/// <summary>
/// The payload is the installer executable path, which HomeScreenViewModel publishes from
/// UpdateService.InstallerExecutablePath once the update is complete.
/// </summary>
public class PerformUpdateInitiated : PubSubEvent<string>;

public class PerformingBackup : PubSubEvent;

public class MigrationCheckNeeded : PubSubEvent;

public class MigrationCheckFinished : PubSubEvent;

public class MachineUnitsDetermined : PubSubEvent;

public class MachineTypeChosen : PubSubEvent<MachineType>;

public class LocalSignUpBegan : PubSubEvent;

public class LicenseValidationFinished : PubSubEvent;

public class EnteredLoginWithClientId : PubSubEvent;

public class InitializeCloudSupport : PubSubEvent;

public class EnteredDemoMode : PubSubEvent;

public class EnteredAdmin : PubSubEvent;

public class DataFixesNeeded : PubSubEvent;

public class CommunicationsInitialized : PubSubEvent;
