using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace Galroza.Services.Session
{
    /// <summary>
    ///     Keeps the sessions of the clients signed in at this machine and which one is current.
    /// </summary>
    public class SessionManager : BindableBase
    {
        private Session _currentSession;

        public ObservableCollection<Session> Sessions { get; } = new ObservableCollection<Session>();

        public Session CurrentSession
        {
            get => _currentSession;
            // CanMakeChanges is derived from CurrentSession, so both change together.
            private set => SetProperty(ref _currentSession, value, () => RaisePropertyChanged(nameof(CanMakeChanges)));
        }

        /// <summary>
        ///     Whether sessions can be added or logged out: none without a session, not in demo mode.
        /// </summary>
        public bool? CanMakeChanges => CurrentSession == null ? (bool?)null : !CurrentSession.IsDemoMode;

        public SignupEntryPoint SignupEntryPoint { get; private set; }

        /// <summary>
        ///     Makes the session the current one, adding it to the sessions if it is new.
        /// </summary>
        public void UpdateCurrentSession(Session session)
        {
            // A session appears in Sessions at most once.
            if (!Sessions.Contains(session))
            {
                Sessions.Add(session);
            }

            CurrentSession = session;
        }

        /// <summary>
        ///     Ends every session: no client is signed in afterwards.
        /// </summary>
        public void ClearCurrentSession()
        {
            Sessions.Clear();
            CurrentSession = null;
        }

        /// <summary>
        ///     Ends the current session and makes the first remaining one current (none if it was the last).
        /// </summary>
        public void EndCurrentSession()
        {
            // The first remaining session becomes current, not the one next to the ended session.
            Sessions.Remove(CurrentSession);
            CurrentSession = Sessions.Count > 0 ? Sessions[0] : null;
        }

        /// <summary>
        ///     With several clients at once, no session goes through the dashboard.
        /// </summary>
        public void NoDashboards()
        {
            foreach (var session in Sessions)
            {
                // Only the sessions present now; sessions added later keep their own setting.
                session.IncludeDashboard = false;
            }
        }

        public void SigningUpFrom(SignupEntryPoint entryPoint)
        {
            // Kept until the next sign-up starts; clearing the sessions leaves it as it is.
            SignupEntryPoint = entryPoint;
        }
    }
}
