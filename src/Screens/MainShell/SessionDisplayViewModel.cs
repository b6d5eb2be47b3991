/*
 * Maps the session display's user actions to event-aggregator messages: add-user and logout-all
 * publish parameterless events, and selecting a session publishes SessionSwitched with that
 * session. The add-user and logout-all commands are enabled only by a true parameter. The
 * SessionManager setter re-queries their state whenever the manager reports a CanMakeChanges
 * change, so the commands must exist before a manager is assigned.
 */
using System.Runtime.CompilerServices;
using Galroza.Services.Session.Events;
using Prism.Commands;
using Prism.Events;
using Galroza.Services.Session;
using Galroza.Util;

namespace Galroza.Screens.MainShell
{
    public class SessionDisplayViewModel : BindableBase
    {
        private SessionManager _sessionManager;

        public SessionDisplayViewModel(SessionManager sessionManager, IEventAggregator eventAggregator)
        {
            // Can-execute passes only for an exact true; a null or false parameter disables the
            // command.
            AddUserCommand = new DelegateCommand<bool?>(val =>
            {
                eventAggregator.GetEvent<AddSession>().Publish();
            }, b => b == true);

            SessionSelectedCommand = new DelegateCommand<Session>((Session sess) =>
            {
                eventAggregator.GetEvent<SessionSwitched>().Publish(sess);
            });

            LogoutAllCommand = new DelegateCommand<bool?>(val =>
            {
                eventAggregator.GetEvent<LogoutAllSessions>().Publish();
            }, b => b == true);

            // Assigned last because the setter raises CanExecuteChanged on the commands built
            // above, which would still be null if this came first.
            SessionManager = sessionManager;
        }

        public SessionManager SessionManager
        {
            get => _sessionManager;
            set
            {
                _sessionManager = value;
                NotifyPropertyChanged();
                _sessionManager.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(SessionManager.CanMakeChanges))
                    {
                        AddUserCommand.RaiseCanExecuteChanged();
                        LogoutAllCommand.RaiseCanExecuteChanged();
                    }
                };
                AddUserCommand.RaiseCanExecuteChanged();
                LogoutAllCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand<bool?> AddUserCommand { get; }
        public DelegateCommand<Session> SessionSelectedCommand { get; }
        public DelegateCommand<bool?> LogoutAllCommand { get; }
    }
}
