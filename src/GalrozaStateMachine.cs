/*
 * Runs the application's screen flow and its startup sequence by subscribing handlers to Prism
 * events and swapping panels in the main shell window. The startup events form a chain. It starts
 * with hardware communications, then machine type and units, then the data migration check, cloud
 * setup, licensing, and finally the home screen and a recurring cloud sync job. User flows such as
 * signup, login, routines, exercises and summaries are handled the same way: each handler decides
 * which event to publish next. Session state lives in SessionManager and is always read through
 * CurrentSession. InitTransitioningWindowStuff and SubscribeToAppEvents must both run before any
 * screen-showing event is published, because every screen goes through TransitioningWindow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Galroza.Behaviors;
using Galroza.Config;
using Galroza.Controls.AddUser;
using Galroza.Controls.HardwareStatus;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Data.Events;
using Galroza.Data.Extensions;
using Galroza.Data.Services;
using Galroza.Dialogs;
using Galroza.Events;
using Galroza.HomeScreen;
using Galroza.Infrastructure;
using Galroza.Infrastructure.Events;
using Galroza.Internal;
using Galroza.Model;
using Galroza.Modern;
using Galroza.Screens.ExerciseScreen;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Screens.MainShell;
using Galroza.Services;
using Galroza.Services.ControllerDetection;
using Galroza.Services.DataExport;
using Galroza.Services.DataFixes.Fixer;
using Galroza.Services.DataMongering;
using Galroza.Services.DataSync.DataRetrieval;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.OAuth.Flow.NewUser;
using Galroza.Services.DataSync.OAuth.Flow.PastDataUserHookup;
using Galroza.Services.DataSync.Services.Locations;
using Galroza.Services.DataSync.Setup;
using Galroza.Services.DataSync.Status;
using Galroza.Services.ErrorReporting;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.PastData;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Services.GameController;
using Galroza.Services.Licensing;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.Session;
using Galroza.Services.Session.Events;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Galroza.Util.NotifyException;
using Galroza.ViewModels;
using Galroza.WorkScheduler;
using Google.Apis.Auth.OAuth2.Requests;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using NHibernate;
using Newtonsoft.Json;
using Prism.Events;
using Serilog;
using Windows.System;
using ActionExtensions = Galroza.Util.Wpf.Extensions.ActionExtensions;
using Extensions = Galroza.Util.Extensions.ExceptionExtensions;
using FilePaths = Galroza.Services.FilePaths;
using RangeOfMotion = Galroza.Services.ForceCell.Model.RangeOfMotion;
using User = Galroza.Data.Domain.User;

namespace Galroza;

/// <summary>
/// Coordinator that owns no screen itself. It resolves services from the Unity container, reacts to
/// published events, and hands each new panel to the shell window. Errors raised by services are
/// routed to EmailDeveloperFromException.
/// </summary>
public class GalrozaStateMachine
{
    /// <summary>
    /// Resolves the shared services. It registers two instances other components resolve later: the
    /// error-reporting delegate and the SessionWrapper. It then hooks three change-notifying
    /// objects so that each change is written to a file under the writable path.
    /// </summary>
    public GalrozaStateMachine(IUnityContainer container)
    {
        Container = container;

        _eventAggregator = Container.Resolve<IEventAggregator>();

        SessionManager = Container.Resolve<SessionManager>();

        // Registering the method group as Action<string, Exception> lets any component resolve
        // this error reporter from the container without holding a reference to the state machine.
        Container.RegisterInstance((Action<string, Exception>)EmailDeveloperFromException);

        // The session factory is passed as a Lazy, so it is only built when its Value is first
        // read. AttachNotifyExceptionListener is handed over as a callback, so exception notifiers
        // the wrapper wires up report through the same email path.
        _sessionWrapper = new SessionWrapper(
            Container.Resolve<Lazy<ISessionFactory>>(),
            AttachNotifyExceptionListener
        );
        Container.RegisterInstance(_sessionWrapper);

        MachineOptions = Container.Resolve<MachineOptions>();
        // The static copy serves code that reads machine options without going through the
        // container.
        GloballyAvailableMachineOptions.MachineOptions = MachineOptions;

        // A change to any property, whichever one it is, rewrites the whole runtime configuration
        // resolved from the container. The raiser of PropertyChanged does not wait for the save,
        // because the handler returns at its first await.
        MachineOptions.PropertyChanged += async (sender, args) =>
        {
            await MachineConfigurationService.SaveRuntimeConfig(
                Container.Resolve<RuntimeConfiguration>(),
                FilePaths.Paths.WritablePath
            );
        };
        // Only a NotifyOps change republishes InitOpsNotification. The same event is also
        // published once at startup after AllCloudServicesRegistered.
        MachineOptions.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName == nameof(MachineOptions.NotifyOps))
            {
                _eventAggregator.GetEvent<InitOpsNotification>().Publish();
            }
        };

        var releaseNotesStatus = Container.Resolve<IReleaseNotesStatus>();
        // Each status change saves the last shown release notes value to the file named by
        // ReleaseVersionIO.GetFilename.
        releaseNotesStatus.PropertyChanged += async (_, _) =>
        {
            await ReleaseVersionIO.Save(
                releaseNotesStatus.LastReleaseNotesShown,
                ReleaseVersionIO.GetFilename(FilePaths.Paths.WritablePath)
            );
        };

        var licenseCodeStatus = Container.Resolve<ILicenseCodeStatus>();
        // Each change saves the current license code to its own file under the writable path,
        // mirroring the release-notes save above.
        licenseCodeStatus.PropertyChanged += async (_, _) =>
        {
            await LicenseCodeIO.Save(
                licenseCodeStatus.LicenseCode,
                LicenseCodeIO.GetFilename(FilePaths.Paths.WritablePath)
            );
        };
    }

    /// <summary>
    /// Must be called once, before the first startup event is published. A second call would add a
    /// second subscription to each event, so every handler would run twice.
    /// </summary>
    internal void SubscribeToAppEvents()
    {
        SubscribeInitializationEvents();
        SubscribeHomeScreenEvents();
        SubscribeAdminScreenEvents();
        SubscribeExerciseScreenEvents();
        SubscribeLoginWithClientIdEvents();
        SubscribeSignUpFlowEvents();
        SubscribeSessionEvents();

        // ReadyForDashboard is the single entry to the dashboard. Login, sync completion and
        // several back buttons all publish it instead of showing the screen themselves.
        _eventAggregator.GetEvent<ReadyForDashboard>().Subscribe(ShowDashboardDlg);

        // Marks the session as editing before showing the client-details screen. When the user
        // leaves that screen, DetermineBackFromClientDetailsScreen branches on IsUserEdit to
        // return to the dashboard rather than the signup entry point.
        _eventAggregator.GetEvent<BeganEditLocalUser>().Subscribe(() =>
        {
            CurrentSession!.MarkAsEditing();
            _eventAggregator.GetEvent<ReadyForClientDetailsScreen>().Publish();
        });
        _eventAggregator
            .GetEvent<ReadyForClientDetailsScreen>()
            .Subscribe(ShowSignUpScreenDlg);

        _eventAggregator.GetEvent<BackFromClientDetails>().Subscribe(DetermineBackFromClientDetailsScreen);
        SubscribePastDataUserSyncEvents();

        // RoutineEditType decides what ShowRoutineSetupDlg passes as the existing routine.
        // NewRoutine passes null, and EditRoutine passes CurrentRoutine.
        _eventAggregator.GetEvent<BeganRoutineSetup>().Subscribe(() =>
        {
            CurrentSession!.RoutineEditType = RoutineEditType.NewRoutine;
            _eventAggregator.GetEvent<ReadyForRoutineScreen>().Publish();
        });
        _eventAggregator.GetEvent<BeganEditingRoutine>().Subscribe(() =>
        {
            CurrentSession!.RoutineEditType = RoutineEditType.EditRoutine;
            _eventAggregator.GetEvent<ReadyForRoutineScreen>().Publish();
        });
        _eventAggregator.GetEvent<ReadyForRoutineScreen>().Subscribe(ShowRoutineSetupDlg);

        // Saving an exercise set or a range of motion funnels into ReadyToPerformSyncCycle. This
        // is the same event the three-minute background job publishes.
        _eventAggregator.GetEvent<ExerciseSetSaved>().Subscribe(() =>
        {
            _eventAggregator.GetEvent<ReadyToPerformSyncCycle>().Publish();
        });
        _eventAggregator.GetEvent<RangeOfMotionSaved>().Subscribe(() =>
        {
            _eventAggregator.GetEvent<ReadyToPerformSyncCycle>().Publish();
        });
        // The task is discarded. PerformCloudSyncCycle catches its own exceptions, and its
        // _isSyncing flag drops a trigger that arrives while a cycle is already running.
        _eventAggregator.GetEvent<ReadyToPerformSyncCycle>().Subscribe(() =>
        {
            _ = PerformCloudSyncCycle();
        });

        _eventAggregator.GetEvent<UserIsLoggedIn>().Subscribe(UserLoggedInDetermineNextScreen);
        _eventAggregator.GetEvent<ReadyForWorkoutSummary>().Subscribe(ShowSummaryScreenDlg);
        _eventAggregator.GetEvent<InstallControllerDriver>().Subscribe(InstallDriver);

        // Multi-user login builds one session per user, makes the first one current, and opens the
        // routine screen directly. This skips ReadyForRoutineScreen, so no handler touches
        // RoutineEditType here beyond what BeginMultiUserSession set.
        _eventAggregator.GetEvent<MultipleUsersLoggedIn>().Subscribe(
            users =>
            {
                BeginMultiUserSession(users);
                ShowRoutineSetupDlg();
            }
        );
        // Backing out of either login screen lands on the home screen, whose handler also clears
        // the current session.
        _eventAggregator.GetEvent<BackFromSingleUserSession>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish()
        );
        _eventAggregator.GetEvent<BackFromMultiUserSession>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish()
        );

        // Adding a user from an existing session creates a session without a dashboard and calls
        // NoDashboards on the manager. A plain single-user login keeps includeDashboard at its
        // default of true. Both then continue through DetermineNextLoginStep.
        _eventAggregator.GetEvent<AddSessionFromUser>().Subscribe(user =>
        {
            SetCurrentSessionUser(user, includeDashboard: false);
            SessionManager.NoDashboards();
            DetermineNextLoginStep();
        });
        _eventAggregator.GetEvent<SingleUserLoggedIn>().Subscribe(user =>
        {
            SetCurrentSessionUser(user);
            DetermineNextLoginStep();
        });
    }

    /// <summary>
    /// Moves a session through its routine: starting it, stepping between exercises, ending it, and
    /// switching or closing sessions. Every handler that dereferences CurrentSession expects a
    /// current session to exist.
    /// </summary>
    private void SubscribeSessionEvents()
    {
        // StartRoutine is followed by ContinueRoutine. That shows the current exercise, or the
        // summary if the routine already counts as finished.
        _eventAggregator.GetEvent<RoutineScreenFinished>().Subscribe(routine =>
        {
            CurrentSession!.StartRoutine(routine);
            ContinueRoutine();
        });
        // Storing the routine and switching to EditRoutine means a later visit to the routine
        // screen opens this routine as the existing one instead of a blank selection.
        _eventAggregator.GetEvent<RoutineNeedsSaving>().Subscribe(routine =>
        {
            CurrentSession!.CurrentRoutine = routine;
            CurrentSession.RoutineEditType = RoutineEditType.EditRoutine;
        });
        // Sessions created with includeDashboard false, such as multi-user or added sessions, go
        // back to the home screen. Dashboard sessions return to their dashboard.
        _eventAggregator.GetEvent<BackFromRoutineScreen>().Subscribe(() =>
        {
            if (CurrentSession!.IncludeDashboard)
            {
                _eventAggregator.GetEvent<ReadyForDashboard>().Publish();
                return;
            }

            _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish();
        });
        // MoveToNextExercise returns false once there is no next exercise. At that point the flow
        // goes to the workout summary instead of another exercise screen.
        _eventAggregator.GetEvent<NextAfterExercise>().Subscribe(() =>
        {
            if (CurrentSession!.MoveToNextExercise())
            {
                ContinueRoutine();
                return;
            }

            _eventAggregator.GetEvent<ReadyForWorkoutSummary>().Publish();
        });
        // Stepping back from the first exercise, when MoveToPreviousExercise returns false,
        // reopens the routine in edit mode through BeganEditingRoutine.
        _eventAggregator.GetEvent<BackFromExercise>().Subscribe(() =>
        {
            if (CurrentSession!.MoveToPreviousExercise())
            {
                ContinueRoutine();
                return;
            }

            _eventAggregator.GetEvent<BeganEditingRoutine>().Publish();
        });
        _eventAggregator.GetEvent<EndedRoutine>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForWorkoutSummary>().Publish()
        );
        // The session is ended first, and CurrentSession is then read again from the manager. If
        // no session remains current, the flow goes home. Otherwise the newly current session
        // resumes where it left off.
        _eventAggregator.GetEvent<CurrentSessionEnded>().Subscribe(() =>
        {
            SessionManager.EndCurrentSession();
            if (CurrentSession is null)
            {
                _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish();
                return;
            }

            ContinueSession();
        });
        // Switching to null or to the session that is already current is ignored. SessionSwitching
        // is published before the manager's current session changes, so its subscribers run while
        // the old session is still current.
        _eventAggregator.GetEvent<SessionSwitched>().Subscribe(session =>
        {
            if (session is null || session == CurrentSession)
            {
                return;
            }

            _eventAggregator.GetEvent<SessionSwitching>().Publish();
            SessionManager.UpdateCurrentSession(session);
            ContinueSession();
        });
        // Logging out of all sessions only publishes ReadyForHomeScreen. Clearing happens in that
        // handler through ClearSession.
        _eventAggregator.GetEvent<LogoutAllSessions>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish()
        );
        // Returns to wherever signup started, as recorded by SigningUpFrom. A local signup goes
        // back to the home screen, and any other entry point goes back to the single-user login
        // screen.
        _eventAggregator.GetEvent<BackToSignupEntryPoint>().Subscribe(() =>
        {
            if (SessionManager.SignupEntryPoint == SignupEntryPoint.LocalSignup)
            {
                _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish();
                return;
            }

            _eventAggregator.GetEvent<WantSingleUserSession>().Publish();
        });
        // Clears the editing flag and re-enters the login path. UserLoggedInDetermineNextScreen
        // then picks the dashboard or routine setup based on IncludeDashboard.
        _eventAggregator.GetEvent<NewClientSignUpFinished>().Subscribe(() =>
        {
            CurrentSession!.MarkAsNotEditing();
            _eventAggregator.GetEvent<UserIsLoggedIn>().Publish();
        });
    }

    /// <summary>
    /// A session with no routine, or with one that has not been started, goes to the routine
    /// screen. Otherwise the session continues its routine. CurrentSession must not be null here.
    /// </summary>
    private void ContinueSession()
    {
        if (CurrentSession.CurrentRoutine is null || !CurrentSession.CurrentRoutine.IsStarted)
        {
            _eventAggregator.GetEvent<ReadyForRoutineScreen>().Publish();
            return;
        }

        ContinueRoutine();
    }

    /// <summary>
    /// Expects CurrentRoutine to be set. A finished routine goes to the summary. Otherwise the
    /// exercise type from the current blueprint is published to open the exercise screen.
    /// </summary>
    private void ContinueRoutine()
    {
        if (CurrentSession.CurrentRoutine.IsFinished)
        {
            _eventAggregator.GetEvent<ReadyForWorkoutSummary>().Publish();
            return;
        }

        _eventAggregator.GetEvent<ReadyForExerciseScreen>().Publish(CurrentSession.GetCurrentExerciseBlueprint().Exercise);
    }

    private void SubscribePastDataUserSyncEvents()
    {
        // The past-data sync sends the user through a browser hookup and a progress list. Backing
        // out of the browser returns to the dashboard.
        _eventAggregator.GetEvent<BeganPastDataSync>().Subscribe(BeginPastDataSync);
        _eventAggregator.GetEvent<BackFromSyncPastDataUser>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForDashboard>().Publish()
        );
    }

    private void SubscribeSignUpFlowEvents()
    {
        // BeganNewClientSignUp carries the entry point. DetermineNextSignUpStep records it and
        // then either starts the cloud signup or shows why signup is unavailable.
        _eventAggregator.GetEvent<BeganNewClientSignUp>().Subscribe(DetermineNextSignUpStep);
        _eventAggregator.GetEvent<LocalSignUpBegan>().Subscribe(() => _eventAggregator.GetEvent<ReadyForClientDetailsScreen>().Publish());
        // Client details are applied first, which creates a blank session if none exists.
        // DetermineNextLocalSignupStep then shows the waiver or saves the client.
        _eventAggregator.GetEvent<ClientDetailsEntered>().Subscribe(details =>
        {
            ApplyClientDetails(details);

            DetermineNextLocalSignupStep();
        });

        // Setting the waiver flag before re-running the same decision makes that decision skip the
        // waiver screen and save the client.
        _eventAggregator.GetEvent<WaiverAccepted>().Subscribe(() =>
        {
            SetClientWaiver();

            DetermineNextLocalSignupStep();
        });

        // Leaving the waiver clears the editing flag and republishes LocalSignUpBegan, which
        // reopens the client-details screen.
        _eventAggregator.GetEvent<BackFromWaiver>().Subscribe(() =>
        {
            CurrentSession!.MarkAsNotEditing();
            _eventAggregator.GetEvent<LocalSignUpBegan>().Publish();
        });

        _eventAggregator.GetEvent<CloudSignUpBegan>().Subscribe(PerformCloudSignUp);

        _eventAggregator.GetEvent<BackFromNewCloudUser>().Subscribe(
            () => _eventAggregator.GetEvent<BackToSignupEntryPoint>().Publish()
        );

        // The task list publishes UserFinishedSyncing when the login processor completes. The sync
        // type decides where the flow goes next.
        _eventAggregator.GetEvent<UserFinishedSyncing>().Subscribe(HandleUserFinishedSyncing);
    }

    private void SubscribeLoginWithClientIdEvents()
    {
        _eventAggregator.GetEvent<EnteredLoginWithClientId>().Subscribe(ShowExistingClientNumberDlg);

        // The user is loaded into a fresh dashboard session before the details screen opens,
        // because ShowSignUpScreenDlg builds its view model from CurrentSession.
        _eventAggregator.GetEvent<ClientIdEntered>().Subscribe(clientId =>
        {
            LoadUserFromClientId(clientId);
            ShowSignUpScreenDlg();
        });

        // The client ID screen is reached from the admin area, so backing out returns there.
        _eventAggregator.GetEvent<BackFromEnterClientId>().Subscribe(
            () => _eventAggregator.GetEvent<EnteredAdmin>().Publish()
        );
    }

    private void SubscribeExerciseScreenEvents()
    {
        // Live exercises and summaries of stored sets use the same screens, differing only in the
        // metrics, label and event source given to the view model.
        _eventAggregator.GetEvent<ReadyForExerciseScreen>().Subscribe(ShowUnifiedExerciseProgressDlg);
        _eventAggregator.GetEvent<ReadyForSummaryExerciseScreen>().Subscribe(ShowSummaryModeExerciseProgress);
    }

    private void SubscribeAdminScreenEvents()
    {
        _eventAggregator.GetEvent<EnteredAdmin>().Subscribe(ShowAdminDlg);
        _eventAggregator.GetEvent<ReadyForDataExportScreen>().Subscribe(ShowExportDataDlg);
        _eventAggregator.GetEvent<BackFromAdminScreen>().Subscribe(
            () => _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish()
        );
        // Leaving data export rebuilds the admin screen with a new view model rather than
        // restoring the previous one.
        _eventAggregator.GetEvent<BackFromDataExport>().Subscribe(ShowAdminDlg);

        _eventAggregator.GetEvent<PerformingBackup>().Subscribe(BackupAndRestart);
        _eventAggregator.GetEvent<ShowReleaseNotes>().Subscribe(ShowReleaseNotes);
        // The reset runs without awaiting. Failures in its state machine calls are not observed
        // here.
        _eventAggregator.GetEvent<ResettingRememberedMachine>().Subscribe(() =>
        {
            _ = ResetRememberedMachine();
        });
    }

    private void SubscribeHomeScreenEvents()
    {
        // Every return to the home screen clears the current session first, so any later handler
        // that reads CurrentSession after this point sees whatever ClearSession leaves in the
        // manager.
        _eventAggregator.GetEvent<ReadyForHomeScreen>().Subscribe(() =>
        {
            ClearSession();
            ShowHomeScreenDlg();
        });
        _eventAggregator.GetEvent<WantSingleUserSession>().Subscribe(ShowSingleUserLoginDlg);
        _eventAggregator.GetEvent<WantMultiUserSession>().Subscribe(ShowMultiUserLoginDlg);

        _eventAggregator.GetEvent<PerformUpdateInitiated>().Subscribe(PerformUpdate);

        // Demo mode sets a demo session and then follows the normal logged-in path.
        _eventAggregator.GetEvent<EnteredDemoMode>().Subscribe(InitiateDemoMode);
    }

    /// <summary>
    /// Wires the startup chain, in order: communications, machine type (asked for only if not set),
    /// machine units, migration check with its sqlite and data-fix loops, cloud setup, licensing,
    /// and then the home screen. A missing publish anywhere in the chain stops startup at that
    /// step.
    /// </summary>
    private void SubscribeInitializationEvents()
    {
        _eventAggregator.GetEvent<InitializeCommunications>().Subscribe(InitializeCommunicationsBoard);
        _eventAggregator.GetEvent<EstopStatusChanged>().Subscribe(HandleEstopStatusChanged);

        _eventAggregator.GetEvent<CommunicationsInitialized>().Subscribe(DetermineMachineType);

        _eventAggregator.GetEvent<MailOutStragglingMessages>().Subscribe(MailOutStragglingMessages);

        _eventAggregator.GetEvent<ChooseMachineType>().Subscribe(ShowMachineOrientationDlg);
        _eventAggregator.GetEvent<MachineTypeChosen>().Subscribe(MachineTypeChosen);
        _eventAggregator.GetEvent<MachineTypeReady>().Subscribe(DetermineMachineUnits);
        _eventAggregator.GetEvent<MachineUnitsDetermined>().Subscribe(() =>
        {
            _eventAggregator.GetEvent<MigrationCheckNeeded>().Publish();
        });

        _eventAggregator.GetEvent<MigrationCheckNeeded>().Subscribe(DetermineMigrationNeeded);
        _eventAggregator.GetEvent<SqliteMigrationNeeded>().Subscribe(ShowImportSqliteDlg);
        _eventAggregator.GetEvent<DataFixesNeeded>().Subscribe(ShowFixExistingDataDlg);
        // MigrationCheckFinished leads to cloud setup. BeginInitializeCloudLocation republishes
        // MigrationCheckNeeded when it ends, so the migration check and DetermineInitializeCloud
        // run a second time after the user completes cloud setup.
        _eventAggregator.GetEvent<MigrationCheckFinished>().Subscribe(DetermineInitializeCloud);

        _eventAggregator.GetEvent<InitializeCloudSupport>().Subscribe(BeginInitializeCloudLocation);
        _eventAggregator.GetEvent<CloudInitializationFinished>().Subscribe(InitializeLicensing);
        _eventAggregator.GetEvent<AllCloudServicesRegistered>().Subscribe(
            () => _eventAggregator.GetEvent<InitOpsNotification>().Publish()
        );
        // The home screen and the background sync job are started only after ValidateLicense
        // completes without throwing. UpdateLicense revalidates without any follow-up action.
        _eventAggregator.GetEvent<LicenseInitializationFinished>()
            .Subscribe(() => ValidateLicense(() =>
            {
                _eventAggregator.GetEvent<ReadyForHomeScreen>().Publish();
                SetUpCloudSyncJob();
            }));
        _eventAggregator.GetEvent<UpdateLicense>().Subscribe(() => ValidateLicense());
    }

    /// <summary>
    /// Starts an app-lifetime job with a three-minute TimeSpan that publishes
    /// ReadyToPerformSyncCycle. A cancellation request seen at the start of a run skips the
    /// publish.
    /// </summary>
    private void SetUpCloudSyncJob()
    {
        var work = Container.Resolve<AppLifetimeWorkScheduler>();
        work.RunJob(new TaskLoopRunningJob(async token =>
        {
            if (token.IsCancellationRequested) return;
            _eventAggregator.GetEvent<ReadyToPerformSyncCycle>().Publish();
        },
            TimeSpan.FromMinutes(3)));
    }

    private SessionManager SessionManager { get; }
    /// <summary>
    /// Not cached. It always reflects the manager's current choice, and it can be null, which
    /// ApplyClientDetails and BuildContext check for.
    /// </summary>
    private Session CurrentSession => SessionManager.CurrentSession;
    private IUnityContainer Container { get; }
    private MachineOptions MachineOptions { get; }

    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Both exercise screens are created once and reused. Later visits only swap the view model,
    /// and ShowTransitioningContent treats showing the same panel again as a no-op apart from
    /// re-enabling buttons.
    /// </summary>
    private ExerciseScreen? _exerciseScreen;
    private MotorControlExerciseScreen? _mocoExerciseScreen;

    /// <summary>
    /// Runs the sqlite import for Resources/db.s3db. When it finishes, the callback republishes
    /// MigrationCheckNeeded, so startup moves on only once DetermineMigrationNeeded finds neither
    /// the file nor pending data fixes.
    /// </summary>
    private void ShowImportSqliteDlg()
    {
        var times = new TaskListDisplay(
            new TaskListDisplayViewModel(
                new MigrateFromSqliteService(
                    Container.Resolve<SessionWrapper>(),
                    "Resources/db.s3db",
                    MachineOptions
                ),
                () => _eventAggregator.GetEvent<MigrationCheckNeeded>().Publish(),
                title: "Migrating Data",
                autoFinish: false
            )
        );
        ShowTransitioningContent(times);
    }

    /// <summary>
    /// The dashboard reads the current session and its exercise set service, plus location and user
    /// data retrievers chosen by what the container has registered.
    /// </summary>
    private void ShowDashboardDlg()
    {
        var dashboard = new DashboardScreen(
            new DashboardViewModel(
                Container.Resolve<IEventAggregator>(),
                CurrentSession,
                CurrentSession!.ExerciseSetService,
                GetLocationDataRetriever(),
                GetUserDataRetriever()
            )
        );
        ShowTransitioningContent(dashboard);
    }

    /// <summary>
    /// Same task-list pattern as the sqlite import. After the fixes it re-runs the migration check
    /// instead of moving on directly.
    /// </summary>
    private void ShowFixExistingDataDlg()
    {
        var times = new TaskListDisplay(
            new TaskListDisplayViewModel(
                Container.Resolve<DataFixer>(),
                () => _eventAggregator.GetEvent<MigrationCheckNeeded>().Publish(),
                title: "Updating Data",
                autoFinish: false
            )
        );
        ShowTransitioningContent(times);
    }

    /// <summary>
    /// Creates a new exercise set for the requested type. When the routine is locked from edits, it
    /// copies the blueprint's protocol and parameter into the set. The previous set is prepared
    /// with matchOnProtocol false before either view model is built.
    /// </summary>
    private void ShowUnifiedExerciseProgressDlg(ExerciseType exerciseType)
    {
        var exerciseService = CurrentSession!.ExerciseSetService;

        var newSet = exerciseService.CreateNewSet(exerciseType);

        if (CurrentSession!.IsRoutineLockedFromEdits())
        {
            var routineExercise = CurrentSession.GetCurrentExerciseBlueprint();
            newSet.Protocol = routineExercise.Protocol;
            newSet.ProtocolParameter = routineExercise.ProtocolParameter;
        }

        exerciseService.PreparePreviousExerciseSet(newSet, matchOnProtocol: false);

        var stateMachine = Container.Resolve<LoadCellStateMachine>();

        var metrics = Container.Resolve<IExerciseMetrics>();
        var locations = GetLocationDataRetriever();

        // Without a motion controller only the load-cell view model is needed. With one, the motor
        // state machine, machine constraints, the live event accumulator and the position and
        // force sources are added.
        Panel content;
        if (!MachineOptions.MotionControllerEnabled)
        {
            var vm = new ExerciseViewModel(_eventAggregator, CurrentSession, MachineOptions,
                EmailDeveloperFromException,
                metrics,
                newSet, "Before", stateMachine, locations)
            {
                WindowTitle = "GALROZA - Exercise Progress"
            };
            // May already exist, because ShowHomeScreenDlg schedules creation of the load-cell
            // screen in the background.
            _exerciseScreen ??= new ExerciseScreen();
            _exerciseScreen.SetViewModel(vm);
            content = _exerciseScreen;
        }
        else
        {
            var moCoStateMachine = Container.Resolve<MotorControllerStateMachine>();

            // Reads the named registration made by SetMachineRangeOfMotion for the current machine
            // type.
            var machineConstraints = Container.Resolve<RangeOfMotion>("machineConstraints");
            var moCoValues = CreateMotorControllerValues(moCoStateMachine, machineConstraints);
            var vm = new MotorControlExerciseViewModel(_eventAggregator, CurrentSession, MachineOptions,
                EmailDeveloperFromException,
                metrics,
                newSet, "Before", stateMachine, moCoStateMachine, Container.Resolve<IControllerWrapperEvents>(),
                machineConstraints, moCoValues,
                moCoStateMachine.EventAccumulator,
                locations,
                Container.Resolve<MotorHandler>(),
                Container.Resolve<IPositionSource>(), Container.Resolve<IForceSource>())
            {
                WindowTitle = "GALROZA - Exercise Progress"
            };
            // The motor screen takes its first view model through the constructor and any later
            // one through SetViewModel, so the same panel instance is shown each time.
            if (_mocoExerciseScreen == null)
            {
                _mocoExerciseScreen = new MotorControlExerciseScreen(vm);
            }
            else
            {
                _mocoExerciseScreen.SetViewModel(vm);
            }
            content = _mocoExerciseScreen;
        }

        ShowTransitioningContent(content);
    }

    /// <summary>
    /// SpeedGetter is a delegate, so the speed is read from the state machine each time it is
    /// called rather than fixed here. The home position is the constraint's EndPosition on an Omni
    /// machine, registered as RangeOfMotion(0, 10), and its StartPosition on every other type.
    /// </summary>
    private MotorControllerValues CreateMotorControllerValues(MotorControllerStateMachine moCoStateMachine,
        RangeOfMotion machineConstraints)
    {
        return new MotorControllerValues()
        {
            SpeedGetter = moCoStateMachine.GetMaxSpeed,
            HomePosition = MachineOptions.IsOmni()
                ? machineConstraints.EndPosition
                : machineConstraints.StartPosition
        };
    }

    /// <summary>
    /// Replays a stored set instead of recording a new one. Metrics come from
    /// PastDataExerciseMetrics, and on motor machines the event stream is rebuilt from the set's
    /// saved event data instead of the live accumulator.
    /// </summary>
    private void ShowSummaryModeExerciseProgress(ExerciseSet selectedSummaryExerciseSet)
    {
        var metrics = new PastDataExerciseMetrics(selectedSummaryExerciseSet);
        var locations = GetLocationDataRetriever();
        var stateMachine = Container.Resolve<LoadCellStateMachine>();

        Panel content;
        if (!MachineOptions.MotionControllerEnabled)
        {
            var vm = new ExerciseViewModel(_eventAggregator, CurrentSession, MachineOptions,
                EmailDeveloperFromException,
                metrics,
                selectedSummaryExerciseSet, "Summary", stateMachine, locations)
            {
                WindowTitle = "GALROZA - Exercise Summary"
            };
            _exerciseScreen ??= new ExerciseScreen();
            _exerciseScreen.SetViewModel(vm);
            content = _exerciseScreen;
        }
        else
        {
            var moCoStateMachine = Container.Resolve<MotorControllerStateMachine>();

            var machineConstraints = Container.Resolve<RangeOfMotion>("machineConstraints");
            var moCoValues = CreateMotorControllerValues(moCoStateMachine, machineConstraints);

            var vm = new MotorControlExerciseViewModel(_eventAggregator, CurrentSession, MachineOptions,
                EmailDeveloperFromException,
                metrics,
                selectedSummaryExerciseSet, "Summary", stateMachine, moCoStateMachine,
                Container.Resolve<IControllerWrapperEvents>(),
                Container.Resolve<RangeOfMotion>("machineConstraints"),
                moCoValues,
                new PastDataEventStream(selectedSummaryExerciseSet.ReadEventStreamData()),
                locations,
                Container.Resolve<MotorHandler>(),
                Container.Resolve<IPositionSource>(), Container.Resolve<IForceSource>())
            {
                WindowTitle = "GALROZA - Exercise Summary"
            };
            if (_mocoExerciseScreen == null)
            {
                _mocoExerciseScreen = new MotorControlExerciseScreen(vm);
            }
            else
            {
                _mocoExerciseScreen.SetViewModel(vm);
            }
            content = _mocoExerciseScreen;
        }

        ShowTransitioningContent(content);
    }

    /// <summary>
    /// The routine list is filtered to the configured machine type. The current routine is passed
    /// as existing only when the session is in EditRoutine mode.
    /// </summary>
    private void ShowRoutineSetupDlg()
    {
        var existing = CurrentSession.RoutineEditType == RoutineEditType.EditRoutine
            ? CurrentSession.CurrentRoutine
            : null;
        var preferred = new PreferredRoutinesScreen(
            new PreferredRoutineScreenViewModel(
                Container.Resolve<IEventAggregator>(),
                CurrentSession.RoutineService,
                Routine.GetRoutinesForMachine(MachineOptions.MachineType),
                Container.Resolve<ExerciseSelectionService>(),
                existing,
                screenBackLabel: CurrentSession.RoutineBackLabel
            )
        );
        ShowTransitioningContent(preferred);
    }

    private void ClearSession()
    {
        // Relies on SessionManager to drop the current session. Other sessions in its list are not
        // touched here.
        SessionManager.ClearCurrentSession();
    }

    /// <summary>
    /// Looks up the user by client ID inside a transaction and makes a new dashboard session for
    /// that user current.
    /// </summary>
    private void LoadUserFromClientId(string clientId)
    {
        _sessionWrapper.RunInSession(factory =>
        {
            var dao = factory.Get<UserDao>();
            dao.RunInTransaction<bool>(() =>
            {
                var user = dao.GetUserByClientId(clientId);

                SessionManager.UpdateCurrentSession(
                    Session.FromUser(
                        _eventAggregator,
                        MachineOptions,
                        Container.Resolve<SessionWrapper>(),
                        user,
                        includeDashboard: true
                    )
                );
                return true;
            });
        });
    }

    private void SetClientWaiver()
    {
        CurrentSession.User.Waiver = true;
    }

    private void CreateSaveClient(UserDao userDao)
    {
        userDao.SaveOrUpdate(CurrentSession.User);
    }

    /// <summary>
    /// Set and cleared on the context that calls PerformCloudSyncCycle. A trigger that arrives
    /// while it is true returns at once and is not queued.
    /// </summary>
    private bool _isSyncing;

    /// <summary>
    /// Waits for cloud initialization on the thread pool, then runs SyncEverything.
    /// ConfigureAwait(true) resumes on the captured context, so the flag is reset there. Any
    /// failure is recorded as a failed machine-wide upload status instead of being thrown.
    /// </summary>
    private async Task PerformCloudSyncCycle()
    {
        if (!_isSyncing)
        {
            _isSyncing = true;
            try
            {
                await Task.Run(EnsureCloudSupportInitialized);
                var cloudSupport = Container.Resolve<GalrozaCloudSupport>();
                await Task.Run(() =>
                {
                    return cloudSupport.SyncEverything();
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CloudLogging.Work.SetStatus(
                    new SyncCategoryKey(SyncDirection.Upload, SyncItemType.AllUserData, "MachineWide"),
                    StatusDetails.Failed(new Exception("Cloud sync cycle failed", ex)));
            }
            finally
            {
                _isSyncing = false;
            }
        }
    }


    /// <summary>
    /// Builds a fresh Session for the user and makes it current. BeginMultiUserSession calls this
    /// once per user and then reads SessionManager.Sessions[0].
    /// </summary>
    internal void SetCurrentSessionUser(User user, bool includeDashboard = true)
    {
        SessionManager.UpdateCurrentSession(
            Session.FromUser(_eventAggregator, MachineOptions, Container.Resolve<SessionWrapper>(), user,
                includeDashboard));
    }

    private void InitiateDemoMode()
    {
        // The demo session carries no database wrapper or user record. BuildContext later
        // recognises it by the client name DEMO MODE.
        SessionManager.UpdateCurrentSession(Session.FromDemoMode(_eventAggregator, MachineOptions));
        _eventAggregator.GetEvent<UserIsLoggedIn>().Publish();
    }

    /// <summary>
    /// PIN authentication throws instead of branching. Otherwise the waiver is shown until it is
    /// accepted, and after that the client is saved and signup is announced as finished.
    /// </summary>
    private void DetermineNextLocalSignupStep()
    {
        if (MachineOptions.UsePinAuthentication)
        {
            throw new ShouldNeverHappenException("Pin Authentication has been removed.  How did this get triggered?!");
        }

        if (!CurrentSession!.User.Waiver)
        {
            ShowWaiverDlg();
            return;
        }

        SaveOrUpdateClient();
        _eventAggregator.GetEvent<NewClientSignUpFinished>().Publish();
    }

    /// <summary>
    /// A new signup that is backed out of returns to its entry point. Backing out while editing an
    /// existing user returns to the dashboard.
    /// </summary>
    private void DetermineBackFromClientDetailsScreen()
    {
        if (!CurrentSession!.IsUserEdit())
        {
            _eventAggregator.GetEvent<BackToSignupEntryPoint>().Publish();
            return;
        }

        _eventAggregator.GetEvent<ReadyForDashboard>().Publish();
    }

    /// <summary>
    /// Saves the current session's user inside a transaction through CreateSaveClient.
    /// </summary>
    private void SaveOrUpdateClient()
    {
        _sessionWrapper.RunInSession(factory =>
        {
            var dao = factory.Get<UserDao>();
            dao.RunInTransaction(() =>
            {
                CreateSaveClient(dao);
                return true;
            });
        });
    }

    /// <summary>
    /// With PIN authentication turned off, the only step left is publishing UserIsLoggedIn.
    /// </summary>
    private void DetermineNextLoginStep()
    {
        if (MachineOptions.UsePinAuthentication)
        {
            throw new ShouldNeverHappenException(
                "Pin Authentication is removed.  How did this even happen?!"
            );
        }

        _eventAggregator.GetEvent<UserIsLoggedIn>().Publish();
    }

    /// <summary>
    /// Dashboard sessions open the dashboard. Others go straight to new routine setup through
    /// BeganRoutineSetup.
    /// </summary>
    private void UserLoggedInDetermineNextScreen()
    {
        if (CurrentSession!.IncludeDashboard)
        {
            _eventAggregator.GetEvent<ReadyForDashboard>().Publish();
        }
        else
        {
            _eventAggregator.GetEvent<BeganRoutineSetup>().Publish();
        }
    }

    /// <summary>
    /// When no session exists yet, as in a local signup from the home screen, a dashboard session
    /// is created around a blank user stamped with the current time. Missing values default to
    /// DateTime.MinValue for the birth date and 0 for the height, and the session's client name is
    /// refreshed from the new names.
    /// </summary>
    private void ApplyClientDetails(ClientDetails details)
    {
        if (CurrentSession is null)
        {
            SessionManager.UpdateCurrentSession(
                Session.FromUser(
                    _eventAggregator, MachineOptions, Container.Resolve<SessionWrapper>(), new User
                    {
                        CreateDate = DateTime.Now
                    },
                    includeDashboard: true
                )
            );
        }


        CurrentSession!.User.FirstName = details.FirstName;
        CurrentSession.User.LastName = details.LastName;
        CurrentSession.User.BirthDate = details.BirthDate ?? DateTime.MinValue;
        CurrentSession.User.Height = details.Height ?? 0;
        CurrentSession.User.Gender = details.Gender;
        CurrentSession.User.ModifyDate = DateTime.Now;
        CurrentSession.UpdateClientNameFromUser();
    }

    /// <summary>
    /// Checked in a fixed order: the sqlite file first, then data fixes, then done. The path is
    /// relative, so File.Exists resolves it against the process's current working directory.
    /// </summary>
    private void DetermineMigrationNeeded()
    {
        if (File.Exists("Resources/db.s3db"))
        {
            _eventAggregator.GetEvent<SqliteMigrationNeeded>().Publish();
            return;
        }

        if (Container.Resolve<DataFixer>().NeedsFixes())
        {
            _eventAggregator.GetEvent<DataFixesNeeded>().Publish();
            return;
        }

        _eventAggregator.GetEvent<MigrationCheckFinished>().Publish();
    }

    /// <summary>
    /// The Connected handler is attached before Initialize, so the first successful connection can
    /// store its port name and hardware revision. The motor controller is set up only when enabled,
    /// and CommunicationsInitialized is published last so that startup continues after the hardware
    /// objects exist.
    /// </summary>
    private void InitializeCommunicationsBoard()
    {
        var stateMachine = Container.Resolve<LoadCellStateMachine>();
        stateMachine.Connected += (_, args) =>
        {
            if (args.Found && !string.IsNullOrEmpty(args.PortName))
            {
                MachineOptions.RememberedPortName = args.PortName;
                MachineOptions.HardwareRevision =
                    args.DetermineHardwareRevision(MachineOptions.MotionControllerEnabled);
            }
        };
        AttachNotifyExceptionListener(stateMachine);
        stateMachine.Initialize(MachineOptions.RememberedPortName, !MachineOptions.NotDevBox());

        if (MachineOptions.MotionControllerEnabled)
        {
            var motorControllerStateMachine = Container.Resolve<MotorControllerStateMachine>();
            ListenForEstopEvents(motorControllerStateMachine);
            var moCoAccumulator = Container.Resolve<IMotorControllerAccumulator>();
            motorControllerStateMachine.Connected += (sender, args) =>
            {
                if (args.Found && !string.IsNullOrEmpty(args.PortName))
                {
                    MachineOptions.RememberedMotionController = args.PortName;
                }
            };
            AttachNotifyExceptionListener(motorControllerStateMachine);

            var moCoValues = CreateMotorControllerValues(motorControllerStateMachine,
                Container.Resolve<RangeOfMotion>("machineConstraints"));
            motorControllerStateMachine.Initialize(MachineOptions.RememberedMotionController, moCoValues.HomePosition,
                moCoAccumulator, !MachineOptions.NotDevBox());
            // Registered after the motor state machine is initialized. Exercise screens resolve
            // this instance.
            Container.RegisterInstance(new MotorHandler(motorControllerStateMachine,
                Container.Resolve<IPositionSource>()));
        }

        TransitioningWindow.InitHardwareRelatedProperties(Container.Resolve<ControllerDetectionHandler>(),
            Container.Resolve<StatusContentsDecider>());
        _eventAggregator.GetEvent<CommunicationsInitialized>().Publish();
    }

    /// <summary>
    /// Republishes only EstopStatus changes. HandleEstopStatusChanged then saves each one to the
    /// database.
    /// </summary>
    private void ListenForEstopEvents(MotorControllerStateMachine motorControllerStateMachine)
    {
        motorControllerStateMachine.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName is nameof(motorControllerStateMachine.EstopStatus))
            {
                _eventAggregator.GetEvent<EstopStatusChanged>().Publish(motorControllerStateMachine.EstopStatus);
            }
        };
    }

    /// <summary>
    /// Each call makes the newly created session current, and each one is given NewRoutine mode.
    /// Afterwards the first entry in Sessions is made current again.
    /// </summary>
    private void BeginMultiUserSession(List<User> users)
    {
        foreach (var user in users)
        {
            SetCurrentSessionUser(user, includeDashboard: false);
            CurrentSession.RoutineEditType = RoutineEditType.NewRoutine;
        }

        SessionManager.UpdateCurrentSession(SessionManager.Sessions[0]);
    }

    /// <summary>
    /// Disposes the hardware state machines. The motor controller is resolved only when enabled,
    /// matching InitializeCommunicationsBoard.
    /// </summary>
    public void HandleShuttingDown()
    {
        Container.Resolve<LoadCellStateMachine>().Dispose();
        if (MachineOptions.MotionControllerEnabled)
        {
            Container.Resolve<MotorControllerStateMachine>().Dispose();
        }
    }

    /// <summary>
    /// Acts only for a UWP install. It hands the installer path to the ms-appinstaller URI scheme
    /// and then exits on the dispatcher. Other installs do nothing here.
    /// </summary>
    private async void PerformUpdate(string installerExecutablePath)
    {
        if (FilePaths.Capabilities.IsUwp)
        {
            await Launcher.LaunchUriAsync(new Uri("ms-appinstaller:?source=" + installerExecutablePath));
            await ActionExtensions.RunOnDispatcherAsync(ExitTheSoftware);
        }
    }

    /// <summary>
    /// Hands the command to the post-exit tool, then exits so that the tool runs after the
    /// application has closed.
    /// </summary>
    private void RunPostExitTool(string commandToRun)
    {
        RunnableTools.PostExitTool(commandToRun, requiresAdmin: false);
        ExitTheSoftware();
    }

    /// <summary>
    /// Deregisters the window before exiting.
    /// </summary>
    private void ExitTheSoftware()
    {
        Container.Resolve<WindowOrchestrationService>().DeregisterRegisteredWindow();
        Container.Resolve<ExitWrapper>().Exit();
    }

    private void DetermineMachineType()
    {
        if (MachineOptions.IsMachineTypeSet())
        {
            _eventAggregator.GetEvent<MachineTypeReady>().Publish();
            return;
        }

        _eventAggregator.GetEvent<ChooseMachineType>().Publish();
    }

    /// <summary>
    /// The unit is always forced to NewV1. The assignment is skipped when the unit already has that
    /// value, so it is not reassigned.
    /// </summary>
    private void DetermineMachineUnits()
    {
        if (MachineOptions.MachineUnit != MachineUnit.NewV1)
        {
            MachineOptions.MachineUnit = MachineUnit.NewV1;
        }

        _eventAggregator.GetEvent<MachineUnitsDetermined>().Publish();
    }

    /// <summary>
    /// The range of motion has to be registered before HardwareFindResultFactory resolves it. That
    /// only happens for motion-controller machines.
    /// </summary>
    private void MachineTypeChosen(MachineType machine)
    {
        MachineOptions.MachineType = machine;
        if (MachineOptions.MotionControllerEnabled)
        {
            SetMachineRangeOfMotion();
            HardwareFindResultFactory.SetMachineRangeOfMotion(Container.Resolve<RangeOfMotion>("machineConstraints"));
        }

        _eventAggregator.GetEvent<MachineTypeReady>().Publish();
    }

    /// <summary>
    /// Records the entry point, then needs both cloud support and working connectivity to start a
    /// cloud signup. Otherwise it publishes ShowLocalSignUpDisabled, with ComputerIsOffline or
    /// CloudNotSetup as the reason.
    /// </summary>
    private async void DetermineNextSignUpStep(SignupEntryPoint entryPoint)
    {
        SessionManager.SigningUpFrom(entryPoint);

        var cloudSupport = Container.Resolve<GalrozaCloudSupport>();
        if (GalrozaCloudSupport.IsCloudSupportEnabled && cloudSupport.IsCloudSupportReady())
        {
            if (!await CheckCloudConnectivity())
            {
                _eventAggregator.GetEvent<ShowLocalSignUpDisabled>().Publish(SignupDisabledReason.ComputerIsOffline);
                return;
            }

            _eventAggregator.GetEvent<CloudSignUpBegan>().Publish();
        }
        else
        {
            _eventAggregator.GetEvent<ShowLocalSignUpDisabled>().Publish(SignupDisabledReason.CloudNotSetup);
        }
    }

    private void BackupAndRestart()
    {
        RunPostExitTool("backup");
    }

    /// <summary>
    /// A new user ends up logged in. A past-data hookup returns to the dashboard. Any other sync
    /// type does nothing.
    /// </summary>
    private void HandleUserFinishedSyncing(UserSetupSyncType syncType)
    {
        switch (syncType)
        {
            case UserSetupSyncType.NewUser:
                _eventAggregator.GetEvent<NewClientSignUpFinished>().Publish();
                return;
            case UserSetupSyncType.SyncPastDataUser:
                _eventAggregator.GetEvent<ReadyForDashboard>().Publish();
                break;
        }
    }

    /// <summary>
    /// With a motion controller, both remembered ports are cleared, and the load cell and then the
    /// motor controller are reset with different flags. The final load-cell reset with true runs in
    /// both cases.
    /// </summary>
    private async Task ResetRememberedMachine()
    {
        var stateMachine = Container.Resolve<LoadCellStateMachine>();
        if (MachineOptions.MotionControllerEnabled)
        {
            var mocoStateMachine = Container.Resolve<MotorControllerStateMachine>();

            MachineOptions.RememberedPortName = null;
            MachineOptions.RememberedMotionController = null;

            await stateMachine.ResetRememberedSource(false);
            await mocoStateMachine.ResetRememberedSource(true);
        }

        await stateMachine.ResetRememberedSource(true);
    }

    /// <summary>
    /// Opens the release notes through the shell's default handler. A failure is reported by email
    /// instead of being thrown.
    /// </summary>
    private void ShowReleaseNotes()
    {
        try
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = @"http://vendor.example/release-notes",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            EmailDeveloperFromException("Could not open the release notes!", ex);
        }
    }

    /// <summary>
    /// Attaches exception reporting to the license service and then continues the startup chain at
    /// once.
    /// </summary>
    private void InitializeLicensing()
    {
        var licenseService = Container.Resolve<LicenseService>();

        AttachNotifyExceptionListener(licenseService);
        _eventAggregator.GetEvent<LicenseInitializationFinished>().Publish();
    }

    /// <summary>
    /// The follow-up action runs only after validation succeeds. A failure is emailed and then
    /// rethrown.
    /// </summary>
    private async void ValidateLicense(Action? doAfter = null)
    {
        try
        {
            await Container.Resolve<LicenseService>().ValidateLicense();
            doAfter?.Invoke();
        }
        catch (Exception ex)
        {
            EmailDeveloperFromException("LICENSE CHECK FAILED", ex);
            throw;
        }
    }

    /// <summary>
    /// Registers the named machineConstraints instance for the current type, for example
    /// RangeOfMotion(0, 18) for ArmPush. A type with no case registers nothing, which leaves any
    /// earlier registration in place.
    /// </summary>
    public void SetMachineRangeOfMotion()
    {
        switch (MachineOptions.MachineType)
        {
            case MachineType.AirLegs:
                Container.RegisterInstance("machineConstraints",
                    new RangeOfMotion(0, 33));
                return;
            case MachineType.Trunk:
                Container.RegisterInstance("machineConstraints",
                    new RangeOfMotion(0, 28));
                return;
            case MachineType.ArmPull:
                Container.RegisterInstance("machineConstraints",
                    new RangeOfMotion(0, 28));
                return;
            case MachineType.ArmPush:
                Container.RegisterInstance("machineConstraints",
                    new RangeOfMotion(0, 18));
                return;
            case MachineType.Omni:
                Container.RegisterInstance("machineConstraints",
                    new RangeOfMotion(0, 10));
                return;
        }
    }

    /// <summary>
    /// A UWP install runs the driver installer directly. Other installs exit and let the post-exit
    /// tool install it.
    /// </summary>
    private void InstallDriver()
    {
        if (FilePaths.Capabilities.IsUwp)
        {
            RunDriverInstaller();
            return;
        }

        RunPostExitTool("installDriver");
    }

    /// <summary>
    /// Looks for the installer in a Galroza.Tools.DriverInstaller folder next to the application
    /// path. The runas verb with UseShellExecute asks Windows for elevation. A null directory
    /// becomes an empty string, which makes the path relative.
    /// </summary>
    private static void RunDriverInstaller()
    {
        var startInfo = FilePaths.Paths.ApplicationPath;
        var directoryName = System.IO.Path.GetDirectoryName(startInfo);
        var driverDirectory = System.IO.Path.Combine(directoryName ?? "", "Galroza.Tools.DriverInstaller");
        var installerExecutableFullName = System.IO.Path.Combine(driverDirectory, "Galroza.Tools.DriverInstaller.exe");
        System.Diagnostics.Process.Start(new ProcessStartInfo
        {
            FileName = installerExecutableFullName,
            WorkingDirectory = driverDirectory,
            UseShellExecute = true,
            Verb = "runas"
        });
    }

    /// <summary>
    /// Saves each e-stop change as a new event with a fresh GUID, the local time, the machine GUID
    /// and a JSON context, and then triggers a sync. Save failures are recorded as a failed
    /// machine-wide e-stop upload status.
    /// </summary>
    private async void HandleEstopStatusChanged(EstopStatus newStatus)
    {
        try
        {
            await _sessionWrapper.RunInSessionAsync(factory =>
            {
                var dao = factory.Get<EstopStatusEventDao>();
                var statusWithDetails = new EstopStatusEvent()
                {
                    CloudId = GuidUtil.CreateGuid(),
                    DateCreated = DateTime.Now,
                    MachineGuid = MachineOptions.MachineGuid,
                    Status = newStatus,
                    Context = BuildContext()
                };

                dao.SaveOrUpdate(statusWithDetails);
                return Task.FromResult(true);
            });
            _ = PerformCloudSyncCycle();
        }
        catch (Exception e)
        {
            CloudLogging.Work.SetStatus(
                new SyncCategoryKey(SyncDirection.Upload, SyncItemType.EstopEvent, "MachineWide"),
                StatusDetails.Failed(new Exception("Saw e-stop event but could not save to database!", e)));
        }
    }

    /// <summary>
    /// Produces a JSON context. Outside a session it is {"Context":"NotInSession"}. Otherwise it
    /// contains DemoMode or UserSession plus the user's cloud ID and current routine, and ReadOnly
    /// is true only when CanMakeChanges is false, so a null value counts as writable.
    /// </summary>
    private string BuildContext()
    {
        if (SessionManager.CurrentSession is null)
        {
            return JsonConvert.SerializeObject(new { Context = "NotInSession" });
        }

        var clientName = SessionManager.CurrentSession.ClientName == "DEMO MODE"
            ? "DemoMode"
            : "UserSession";
        return JsonConvert.SerializeObject(new
        {
            Context = clientName,
            UserId = SessionManager.CurrentSession.User?.CloudId,
            CurrentRoutine = SessionManager.CurrentSession.CurrentRoutine,
            ReadOnly = !(SessionManager.CanMakeChanges ?? true)
        });
    }

    /// <summary>
    /// Creates and registers a new cloud support object on every call. If cloud support is already
    /// ready, it is initialized and startup moves on. If not, but the cloud can be reached, the
    /// user is asked whether to set it up. In all other cases cloud setup is skipped.
    /// </summary>
    private async void DetermineInitializeCloud()
    {
        InstantiateCloudSupport();

        var cloudSupport = Container.Resolve<GalrozaCloudSupport>();
        if (GalrozaCloudSupport.IsCloudSupportEnabled && cloudSupport.IsCloudSupportReady())
        {
            InitializeCloudSupport();
            _eventAggregator.GetEvent<CloudInitializationFinished>().Publish();
        }
        else if (GalrozaCloudSupport.IsCloudSupportEnabled && await CheckCloudConnectivity())
        {
            ShowChoiceDialog(
                "Set up GALROZA Cloud?",
                "Your software is ready to connect to the GALROZA Cloud.  Would you like to set that up now?",
                () => _eventAggregator.GetEvent<InitializeCloudSupport>().Publish(),
                () => _eventAggregator.GetEvent<CloudInitializationFinished>().Publish()
            );
        }
        else
        {
            _eventAggregator.GetEvent<CloudInitializationFinished>().Publish();
        }
    }


    /// <summary>
    /// Idempotent. Only the first call starts Initialize and keeps its task. Later calls, including
    /// those from EnsureCloudSupportInitialized, reuse that task.
    /// </summary>
    private void InitializeCloudSupport()
    {
        if (_cloudSupportInitializeCalled)
        {
            return;
        }

        var cloudSupport = Container.Resolve<GalrozaCloudSupport>();
        _cloudInitTask = cloudSupport.Initialize();
        _cloudSupportInitializeCalled = true;
    }

    /// <summary>
    /// Each call replaces the registered GalrozaCloudSupport with a new instance, and the new
    /// instance's exceptions are routed to the email reporter.
    /// </summary>
    private void InstantiateCloudSupport()
    {
        var cloudSupport = new GalrozaCloudSupport(Container, MachineOptions, _eventAggregator);
        cloudSupport.InitializeMachineConfig(FilePaths.Paths.ApplicationPath);
        Container.RegisterInstance(cloudSupport);

        cloudSupport.OnException += (sender, args) =>
        {
            EmailDeveloperFromException(args.Subject, args.Exception);
        };
    }

    private bool _cloudSupportInitializeCalled;
    private readonly SessionWrapper _sessionWrapper;

    /// <summary>
    /// The dispatcher is captured up front so the browser callback can open the embedded browser on
    /// this thread. Choosing Skip in that browser ends cloud setup. After the message queue and
    /// phase two are ready, the migration check runs again.
    /// </summary>
    private async void BeginInitializeCloudLocation()
    {
        var cloudSupport = Container.Resolve<GalrozaCloudSupport>();
        var dispatcher = Dispatcher.CurrentDispatcher;
        cloudSupport.RegisterOpenAndCloseBrowserActions(u =>
        {
            dispatcher.Invoke(() => OpenUrl(u, skipAction: () =>
                _eventAggregator.GetEvent<CloudInitializationFinished>().Publish()
            ));
        });

        ShowBusyIndicator("Initializing cloud...");
        await cloudSupport.SetupMessageQueue();
        cloudSupport.StartMessageQueue();
        HideBusyIndicator();

        await cloudSupport.EnsurePhaseTwoInitialized();
        InitializeCloudSupport();

        _eventAggregator.GetEvent<MigrationCheckNeeded>().Publish();
    }

    private Task? _cloudInitTask;

    /// <summary>
    /// The signup browser flow has to return a response before the progress list starts processing
    /// it as a new user.
    /// </summary>
    private async void PerformCloudSignUp()
    {
        var responseBody = await DoNewCloudUser();

        DisplayUserSetupSyncProgress(responseBody, "Processing Cloud Signup", UserSetupSyncType.NewUser);
    }

    /// <summary>
    /// The receiver opens the embedded browser on the captured dispatcher. Skipping it backs out
    /// through BackFromNewCloudUser. The request carries this machine's location ID.
    /// </summary>
    private async Task<NewUserResponseUrl> DoNewCloudUser()
    {
        var cloudConfig = Container.Resolve<CloudConfig>("machine");

        var dispatcher = Dispatcher.CurrentDispatcher;
        var receiver = new NewUserCodeReceiver(u =>
        {
            dispatcher.Invoke(() =>
                OpenUrl(u, "New Client", skipAction: () =>
                    _eventAggregator.GetEvent<BackFromNewCloudUser>().Publish()
                )
            );
        });

        var request = new NewUserRequestUrl(new Uri(cloudConfig.AuthorizationUri))
        {
            LocationId = MachineOptions.LocationId
        };

        var response = await receiver.ReceiveCodeAsync(request);
        return response;
    }

    /// <summary>
    /// First waits for the user to appear locally. If the user is still missing, it forces a full
    /// download and waits again. After the forced download it throws unless both the user and the
    /// stored token code are present.
    /// </summary>
    internal async Task<User> ProcessUserResponse(NewUserResponseUrl response)
    {
        var user = await WaitForDataDownload(response);
        if (user is null)
        {
            if (!await DownloadData(response))
            {
                throw new Exception(
                    $"Might as well die.  Could not download data from newly created client after {5} attempts!"
                );
            }

            user = await WaitForDataDownload(response);
            if (user is null || user.TokenCode is null)
            {
                throw new Exception(
                    "This should not be possible to happen!  Waited for data to download, that failed.  " +
                    "Supposedly forced the issue.  Still can't get user data or Token code is not saved!  WTF?!"
                );
            }
        }

        return user;
    }

    /// <summary>
    /// Looks the user up by cloud ID, then retries up to ten more times 1.5 seconds apart, which is
    /// about 15 seconds and 11 lookups in all. A user who is found gets the response code saved as
    /// TokenCode.
    /// </summary>
    private Task<User?> WaitForDataDownload(NewUserResponseUrl response)
    {
        return _sessionWrapper.RunInSessionAsync(async factory =>
        {
            var userDao = factory.Get<UserDao>();

            return await userDao.RunInTransactionAsync(async () =>
            {
                var user = userDao.GetByCloudId(response.Guid);
                var attempts = 0;
                while (user is null && attempts < 10)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1.5));
                    attempts += 1;
                    user = userDao.GetByCloudId(response.Guid);
                }

                if (user != null)
                {
                    user.TokenCode = response.GalrozaCode;
                    userDao.SaveOrUpdate(user);
                }

                return user;
            });
        });
    }

    /// <summary>
    /// Tries the download up to five times. Every failure is emailed and then followed by a
    /// 5-second delay, so five failures take about 25 seconds before it returns false.
    /// </summary>
    private async Task<bool> DownloadData(NewUserResponseUrl response)
    {
        var userDownloader = Container.Resolve<FullUserDataDownloader>();
        var sessionWrapper = Container.Resolve<SessionWrapper>();
        var attempts = 0;
        var worked = false;
        while (attempts < 5)
        {
            try
            {
                await sessionWrapper.RunInSessionAsync(f =>
                    userDownloader.DownloadData(f, response.Guid, response.GalrozaCode));
                worked = true;
                break;
            }
            catch (Exception e)
            {
                EmailDeveloperFromException($"Got an exception when trying to download user data and sets for user: {response.Guid}",
                    e);
                await Task.Delay(TimeSpan.FromSeconds(5));
                attempts += 1;
            }
        }

        return worked;
    }


    /// <summary>
    /// The hookup browser flow links the current local user to the cloud. Its response is then
    /// processed with the SyncPastDataUser type.
    /// </summary>
    private async void BeginPastDataSync()
    {
        var responseBody = await DoPastUserHookup();
        DisplayUserSetupSyncProgress(responseBody, "Processing Cloud Sync Hookup", UserSetupSyncType.SyncPastDataUser);
    }

    /// <summary>
    /// The LoginProcessor receives this state machine and the response. When the list finishes, it
    /// publishes UserFinishedSyncing with the given sync type.
    /// </summary>
    private void DisplayUserSetupSyncProgress(NewUserResponseUrl response, string heading, UserSetupSyncType syncType)
    {
        var times = new TaskListDisplay(
            new TaskListDisplayViewModel(
                new LoginProcessor(this, response),
                () => _eventAggregator.GetEvent<UserFinishedSyncing>().Publish(syncType),
                title: heading,
                autoFinish: false
            )
        );
        ShowTransitioningContent(times);
    }

    /// <summary>
    /// Identifies the local user by database ID and the machine by its GUID and location. The
    /// browser title uses the user's display name.
    /// </summary>
    private async Task<NewUserResponseUrl> DoPastUserHookup()
    {
        var cloudConfig = Container.Resolve<CloudConfig>("machine");

        var dispatcher = Dispatcher.CurrentDispatcher;
        var receiver = new PastDataUserHookupCodeReceiver(u =>
        {
            dispatcher.Invoke(() =>
                OpenUrl(u, $"Sync {CurrentSession.User.DisplayName} to the Cloud", skipAction: () =>
                    _eventAggregator.GetEvent<BackFromSyncPastDataUser>().Publish()
                )
            );
        });

        var request = new PastDataUserHookupUrl(new Uri(cloudConfig.AuthorizationUri))
        {
            LocationId = MachineOptions.LocationId,
            MachineGuid = MachineOptions.MachineGuid,
            LocalId = CurrentSession.User.Id
        };

        var response = await receiver.ReceiveCodeAsync(request);
        return response;
    }

    /// <summary>
    /// Races a single connection check against three successive 5-second timers and changes the
    /// busy label each round. If the check has not finished after 10 seconds, that is reported. If
    /// it has not finished after 15, that is reported too and the method returns false.
    /// </summary>
    private async Task<bool> CheckCloudConnectivity()
    {
        var config = Container.Resolve<CloudConfig>("machine");
        ShowBusyIndicator("Checking cloud connectivity...");
        var checkTask = NetConnectionUtils.CheckConnection(config.AuthorizationUri);
        var delay = TaskUtils.WaitAndReturn(TimeSpan.FromSeconds(5), false);
        var winner = await Task.WhenAny(checkTask, delay);
        if (winner == checkTask)
        {
            HideBusyIndicator();
            return winner.Result;
        }

        ShowBusyIndicator("Checking harder...");
        var secondDelay = TaskUtils.WaitAndReturn(TimeSpan.FromSeconds(5), false);
        winner = await Task.WhenAny(checkTask, secondDelay);
        if (winner == checkTask)
        {
            HideBusyIndicator();
            return winner.Result;
        }

        EmailDeveloperFromException("Long time to test cloud connectivity",
            new Exception(
                "Took more than 10 seconds to verify cloud connectivity.  Going to wait another 5 and then send " +
                "them to the local one...")
        );
        ShowBusyIndicator("One more try...");
        var thirdDelay = TaskUtils.WaitAndReturn(TimeSpan.FromSeconds(5), false);
        winner = await Task.WhenAny(checkTask, thirdDelay);
        if (winner == checkTask)
        {
            HideBusyIndicator();
            return winner.Result;
        }


        EmailDeveloperFromException("Couldn't verify cloud connectivity in 15 seconds!  Not cool!",
            new Exception("Could not verify cloud connectivity in 15 seconds.  Sending them to local account...NOT " +
                          "what we had in mind."));
        HideBusyIndicator();
        return false;
    }

    /// <summary>
    /// Starts initialization if needed and returns the stored task. This relies on
    /// InitializeCloudSupport setting _cloudInitTask on its first run.
    /// </summary>
    private Task EnsureCloudSupportInitialized()
    {
        InitializeCloudSupport();
        return _cloudInitTask!;
    }

    /// <summary>
    /// Prefers a registered IRetrieveLocationData. Next it wraps a registered LocationsService.
    /// Failing both, it builds a retriever with no location service.
    /// </summary>
    private IRetrieveLocationData GetLocationDataRetriever()
    {
        if (Container.IsRegistered<IRetrieveLocationData>())
        {
            return Container.Resolve<IRetrieveLocationData>();
        }

        if (Container.IsRegistered<LocationsService>())
        {
            return new LocationDataRetriever(locationService: Container.Resolve<LocationsService>());
        }

        return new LocationDataRetriever(locationService: null);
    }

    /// <summary>
    /// Resolves a UserDataRetriever through the container only when both the OAuth broker and the
    /// token downloader are registered. Otherwise it creates one with its parameterless
    /// constructor.
    /// </summary>
    private IRetrieveUserData GetUserDataRetriever()
    {
        if (Container.IsRegistered<IRetrieveUserData>())
        {
            return Container.Resolve<IRetrieveUserData>();
        }

        if (Container.IsRegistered<GalrozaUserCodeOauthBroker>()
            && Container.IsRegistered<UserTokenCodeDownloader>())
        {
            return Container.Resolve<UserDataRetriever>();
        }

        return new UserDataRetriever();
    }

    /// <summary>
    /// Starts an app-lifetime job that runs MailOutStragglingMessages with a five-minute TimeSpan.
    /// </summary>
    private void MailOutStragglingMessages()
    {
        var work = Container.Resolve<AppLifetimeWorkScheduler>();
        work.RunJob(new TaskLoopRunningJob(
            MailerTools.MailOutStragglingMessages,
            TimeSpan.FromMinutes(5)
        ));
    }

    /// <summary>
    /// Sends mail only when NotDevBox is true. The exception is also written to the jank log when
    /// that logger is verbose. The send is awaited inside an async void method, so callers never
    /// wait for it.
    /// </summary>
    private async void EmailDeveloperFromException(string subjectLine, Exception exception)
    {
        if (MachineOptions.NotDevBox())
        {
            var jankLogger = Container.Resolve<Services.ForceCell.Jank.IJankLogger>();
            if (jankLogger.Verbose)
            {
                jankLogger.AddLog("Exception Occurred: " + subjectLine);
                jankLogger.AddLog("Details: " + Extensions.NiceLog(exception));
            }

            await Container.Resolve<IErrorMailer>()
                .SendEmailToDeveloper(
                    FilePaths.Paths.WritablePath,
                    "GALROZA Interesting Activity: " + subjectLine,
                    "Got an exception.  You should check it out:\n\n" + Extensions.NiceLog(exception),
                    runMailer: true
                ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On a dev box, interesting jank is shown in a message box. Elsewhere it is mailed. In both
    /// cases the log is reset after it has been read, and before the mail is sent.
    /// </summary>
    public async void EmailIfInteresting(string subjectLine)
    {
        var jankLogger = Container.Resolve<LoadCellStateMachine>().Logger;
        if (MachineOptions.IsDevBox() && jankLogger.IsInteresting)
        {
            System.Windows.MessageBox.Show(subjectLine + "\n\n" + jankLogger.Log);
            jankLogger.ResetLog();
        }
        else if (jankLogger.IsInteresting)
        {
            var mailer = Container.Resolve<IErrorMailer>();
            var message = jankLogger.Log;
            jankLogger.ResetLog();
            await mailer.SendEmailToDeveloper(
                    FilePaths.Paths.WritablePath,
                    "GALROZA Interesting Activity: " + subjectLine,
                    message,
                    runMailer: true
                ).ConfigureAwait(false);
        }
    }

    public void AttachNotifyExceptionListener(IExceptionHappened exceptionNotifier)
    {
        // Any notifier passed here reports through EmailDeveloperFromException.
        exceptionNotifier.OnException += (s, e) => { EmailDeveloperFromException(e.Subject, e.Exception); };
    }


    public void Tran_ConfigLoad(MachineUnit unit)
    {
        // Setting the unit triggers the MachineOptions PropertyChanged handler, which saves the
        // runtime configuration.
        MachineOptions.MachineUnit = unit;
    }

    private void Tran_Error(string title, string msg)
    {
    }

    /// <summary>
    /// Throws on every call.
    /// </summary>
    [Obsolete]
    public void Tran_Back()
    {
        throw new ShouldNeverHappenException(
            "Finite state machine is no longer a thing.  Don't call Tran_Back()"
        );
    }

    /// <summary>
    /// Throws on every call.
    /// </summary>
    internal void Tran_AfterPin(string enteredPin)
    {
        throw new ShouldNeverHappenException("Pin Authentication has been removed.");
    }

    public void ShowMachineUnitsDlg()
    {
        ShowTransitioningContent(Container.Resolve<Galroza.Dialogs.MachineUnits>());
    }

    private void ShowMachineOrientationDlg()
    {
        ShowTransitioningContent(Container.Resolve<MachineOrientation>());
    }

    /// <summary>
    /// After the home screen is shown, a load-cell-only machine queues creation of the exercise
    /// screen on the dispatcher, so the first exercise can reuse an existing panel.
    /// </summary>
    private void ShowHomeScreenDlg()
    {
        var home = new HomeScreen.HomeScreen(
            new HomeScreenViewModel(
                Container.Resolve<Galroza.Updater.AutomaticUpdateService>("appUpdater"),
                _eventAggregator,
                Container.Resolve<LicenseStatus>(),
                Container.Resolve<LicenseStatusFlashBar>(),
                Container.Resolve<LegacyAppWapPreparationStatusFlashBar>(),
                Container.Resolve<UninstallPreviousVersionsFlashBar>(),
                Container.Resolve<SoftwareRecentlyUpdatedFlashBar>(),
                Container.Resolve<CodeSigningFlashBar>()
            )
        );
        ShowTransitioningContent(home);
        Dispatcher.CurrentDispatcher.InvokeAsync(() =>
        {
            if (!MachineOptions.MotionControllerEnabled && _exerciseScreen == null)
            {
                _exerciseScreen = new ExerciseScreen();
            }
        });
    }

    private void ShowSingleUserLoginDlg()
    {
        var singleUserLogin = new SingleUserLoginScreen(Container.Resolve<SingleUserLoginViewModel>());
        ShowTransitioningContent(singleUserLogin);
    }

    private void ShowMultiUserLoginDlg()
    {
        var multiUserLogin = new MultiUserLoginScreen(Container.Resolve<MultiUserLoginViewModel>());
        ShowTransitioningContent(multiUserLogin);
    }

    private void ShowExportDataDlg()
    {
        ShowTransitioningContent(new DataExportScreen(Container.Resolve<DataExportViewModel>()));
    }

    private void ShowWaiverDlg()
    {
        ShowTransitioningContent(Container.Resolve<Waiver>());
    }

    private void ShowSummaryScreenDlg()
    {
        var viewModel = new SummaryScreenViewModel(_eventAggregator,
            new SummarySeriesDataService(CurrentSession.ExerciseSetService, CurrentSession.RoutineService));
        ShowTransitioningContent(new SummaryScreen(viewModel));
    }

    private void ShowSignUpScreenDlg()
    {
        var viewModel = new NewClientScreenViewModel(
            CurrentSession,
            Container.Resolve<IEventAggregator>()
        );
        ShowTransitioningContent(new NewClientSignUpScreen(viewModel));
    }

    private void ShowExistingClientNumberDlg()
    {
        ShowTransitioningContent(Container.Resolve<ExistingClientIdScreen>());
    }

    private void ShowAdminDlg()
    {
        var viewModel = new AdminScreenViewModel(
            Container.Resolve<IEventAggregator>(),
            Container.Resolve<MachineOptions>(),
            Container.Resolve<UserDataImportExportService>(),
            Container.Resolve<DataExportService>(),
            Container.Resolve<SessionWrapper>(),
            Container.Resolve<MotorControllerStateMachine>(),
            GetLocationDataRetriever()
        );
        AttachNotifyExceptionListener(viewModel);
        ShowTransitioningContent(new AdminScreen(viewModel));
    }

    /// <summary>
    /// Set by InitTransitioningWindowStuff. Every Show method dereferences it.
    /// </summary>
    private MainShell? TransitioningWindow { get; set; }

    private bool IsTransitioningWindowOpen => TransitioningWindow != null;

    /// <summary>
    /// Resolves the shell and gives it an AddUserViewModel built on the manager's Sessions list, so
    /// adding users from the shell works with the same sessions.
    /// </summary>
    internal void InitTransitioningWindowStuff()
    {
        TransitioningWindow = Container.Resolve<MainShell>();

        var addUserViewModel = new AddUserViewModel(
            Container.Resolve<SessionWrapper>(),
            Container.Resolve<IEventAggregator>(),
            Container.Resolve<LicenseStatus>(),
            SessionManager.Sessions
        );
        TransitioningWindow.InitMultiUserCapabilities(addUserViewModel, MachineOptions,
            Container.Resolve<SessionWrapper>());
    }

    /// <summary>
    /// Assigns the panel only when it differs from the one already displayed. Showing the same
    /// panel again only re-enables buttons that DisableAfterClickBehavior disabled.
    /// </summary>
    private void ShowTransitioningContent(Panel dialogBox)
    {
        if (TransitioningWindow.DisplayContent != dialogBox)
        {
            TransitioningWindow.DisplayContent = dialogBox;
            return;
        }

        DisableAfterClickBehavior.ReEnableButtons();
    }

    /// <summary>
    /// Shows a two-button choice screen that runs yesAction or noAction. The labels default to Yes
    /// and No.
    /// </summary>
    private void ShowChoiceDialog(
        string title,
        string question,
        Action yesAction,
        Action noAction,
        string yesLabel = "Yes",
        string noLabel = "No"
    )
    {
        var choice = new ChoiceScreen(
            new ChoiceViewModel(
                title,
                question,
                yesLabel,
                yesAction,
                noLabel,
                noAction
            )
        );
        ShowTransitioningContent(choice);
    }

    /// <summary>
    /// Shows the embedded browser. The skip and back actions are optional, and callers use skip to
    /// leave the browser flow.
    /// </summary>
    private void OpenUrl(
        string url,
        string title = "Web Browser",
        Action? skipAction = null,
        Action? backAction = null,
        string skipLabel = "Skip"
    )
    {
        var browser = new EmbeddedBrowserScreen(
            new BrowserViewModel()
            {
                Url = url,
                Title = title,
                SkipAction = skipAction,
                BackAction = backAction,
                SkipLabel = skipLabel
            }
        );

        ShowTransitioningContent(browser);
    }

    /// <summary>
    /// Throws when called before InitTransitioningWindowStuff.
    /// </summary>
    private void ShowBusyIndicator(string label)
    {
        if (!IsTransitioningWindowOpen)
        {
            throw new Exception("How can this possibly happen?");
        }

        TransitioningWindow.ShowBusyIndicator(label);
    }

    /// <summary>
    /// Unlike ShowBusyIndicator, this does not check whether the window exists.
    /// </summary>
    private void HideBusyIndicator()
    {
        TransitioningWindow.HideBusyIndicator();
    }
}
