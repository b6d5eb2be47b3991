using System;

namespace Galroza.Util.NotifyException
{
    /// <summary>
    /// Like IExceptionHappened, but the event is named OnWarning instead.
    /// </summary>
    public interface IWarningHappened
    {
        event EventHandler<NotifyExceptionEventArgs> OnWarning;
    }
}
