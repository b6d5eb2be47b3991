/*
 * Prism events for session changes; the sign-up event carries the point where the sign-up began,
 * and SessionSwitched carries the session that is now current.
 */
using Prism.Events;

namespace Galroza.Services.Session.Events
{
    public class AddSession : PubSubEvent
    {
    }

    public class BackToSignupEntryPoint : PubSubEvent
    {
    }

    public class LogoutAllSessions : PubSubEvent
    {
    }

    public class SessionSwitching : PubSubEvent
    {
    }

    public class BeganNewClientSignUp : PubSubEvent<SignupEntryPoint>
    {
    }

    public class SessionSwitched : PubSubEvent<Session>
    {
    }
}
