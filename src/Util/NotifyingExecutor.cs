using System;
using Galroza.Util.NotifyException;

namespace Galroza.Util
{
    /// <summary>
    ///     An exception source that the state machine listens to (see InitializeExceptionListenersModule).
    /// </summary>
    public class NotifyingExecutor : IExceptionHappened
    {
        /// <summary>
        /// Listeners attach through IExceptionHappened, so they need not know this type.
        /// </summary>
        public event EventHandler<NotifyExceptionEventArgs> OnException;
    }
}
