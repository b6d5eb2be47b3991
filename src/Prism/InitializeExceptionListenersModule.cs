/*
 * Registers container factories for an executor, three user-data downloaders or deleters and the
 * browser view model, so that each resolved instance is attached as an exception listener on the
 * application state machine. The state machine is resolved once when the module initializes, so it
 * must already be registered, as the startup configuration module does. These registrations have
 * no lifetime manager, so Unity's default transient lifetime applies: every resolve runs the
 * factory again, creating a new object and attaching one more listener.
 */
using Galroza.Infrastructure;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Services.DataSync.Revocation;
using Galroza.Util;
using Galroza.ViewModels;
using Prism.Modularity;
using Unity;
using Unity.Injection;

namespace Galroza.Prism
{
    public class InitializeExceptionListenersModule : IModule
    {
        private readonly IUnityContainer _container;

        public InitializeExceptionListenersModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // Resolved once here and captured by every factory closure below, so all listeners
            // attach to this same state machine instance.
            var fsm = _container.Resolve<GalrozaStateMachine>();

            _container.RegisterType<NotifyingExecutor>(new InjectionFactory(c =>
            {
                var notifyingExecutor = new NotifyingExecutor();
                fsm.AttachNotifyExceptionListener(notifyingExecutor);
                return notifyingExecutor;
            }));

            _container.RegisterType<UserSetsDownloader>(new InjectionFactory(c =>
            {
                var userSetsDownloader = new UserSetsDownloader(c.Resolve<GalrozaUserCodeOauthBroker>(), c.Resolve<UserTokenCodeDownloader>(), c.Resolve<UserRangeOfMotionDownloader>());
                fsm.AttachNotifyExceptionListener(userSetsDownloader);
                return userSetsDownloader;
            }));

            _container.RegisterType<FullUserDataDownloader>(new InjectionFactory(c =>
            {
                // UserSetsDownloader is resolved through the container, so its own factory runs
                // too and a second listener is attached for that inner downloader.
                var fullUserDataDownloader = new FullUserDataDownloader(c.Resolve<UserProfileDownloader>(), c.Resolve<UserRangeOfMotionDownloader>(), c.Resolve<UserSetsDownloader>());
                fsm.AttachNotifyExceptionListener(fullUserDataDownloader);
                return fullUserDataDownloader;
            }));

            _container.RegisterType<UserDataDeleter>(new InjectionFactory(c =>
            {
                var userDataDeleter = new UserDataDeleter();
                fsm.AttachNotifyExceptionListener(userDataDeleter);
                return userDataDeleter;
            }));

            _container.RegisterType<BrowserViewModel>(new InjectionFactory(c =>
            {
                var viewModel = new BrowserViewModel();
                fsm.AttachNotifyExceptionListener(viewModel);
                return viewModel;
            }));
        }
    }
}
