using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galroza.Util.NotifyException;

namespace Galroza.Util.Extensions
{
    public static class EventHandlerExtensions
    {
        public static void RaiseEvent<TArgs>(this EventHandler<TArgs> handler, object sender, TArgs args)
        {
            handler?.Invoke(sender, args);
        }

        /// <summary>
        /// propertyName defaults to the calling member's name.
        /// </summary>
        public static void RaiseEvent(this PropertyChangedEventHandler handler, object sender, [CallerMemberName] string propertyName = null)
        {
            handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        ///     Raises the event only while <paramref name="options" /> allow another notification, so that a fault
        ///     which repeats does not flood the listeners (e-mails to the developers and the like).
        ///     The arguments are only built when the event is raised.
        /// </summary>
        public static void RaiseConditionally<TArgs, TSender>(this EventHandler<TArgs> handler, TSender sender, Func<TArgs> argsMaker, ConditionallyNotifyOptions options)
        {
            // The count is taken first, so a suppressed event never builds its arguments. An
            // occurrence uses up an allowed notification even with both options off.
            if (!options.TryTakeNotification(DateTime.Now))
            {
                return;
            }

            var args = argsMaker();
            if (options.ShowConsoleStackTrace)
            {
                // Exception args print the subject and the whole inner-exception chain; other args
                // print their ToString.
                Console.WriteLine(args is NotifyExceptionEventArgs notifyArgs
                    ? $"[{typeof(TSender).Name}] {notifyArgs.Subject}{Environment.NewLine}{notifyArgs.Exception.NiceLog()}"
                    : $"[{typeof(TSender).Name}] {args}");
            }

            if (options.AttemptAlert)
            {
                // With no listeners nothing is invoked, but the occurrence has already been
                // counted.
                handler?.Invoke(sender, args);
            }
        }
    }
}
