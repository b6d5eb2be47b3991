/*
 * Exposes OnException, which carries a subject and the exception.
 */
using System;

namespace Galroza.Util.NotifyException
{
    public interface IExceptionHappened
    {
        event EventHandler<NotifyExceptionEventArgs> OnException;
    }
}
