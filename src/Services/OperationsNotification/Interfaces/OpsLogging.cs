using System.Collections.Generic;

namespace Galroza.Services.OperationsNotification.Interfaces
{
    /// <summary>
    /// The program-wide entry point for ops logging.  Until a logger is in use, statuses are dropped; the components
    /// registered so far are handed to the logger when it is put in use.
    /// </summary>
    public static class OpsLogging
    {
        private static readonly object Lock = new object();
        private static readonly List<string> Components = new List<string>();
        private static IOpsLogger _logger;

        public static void UseLogger(IOpsLogger logger)
        {
            // Setting the logger and replaying the components under one lock means no registration
            // is lost or delivered twice while the logger is swapped.
            lock (Lock)
            {
                // A null logger is accepted and turns logging back into a no-op.
                _logger = logger;
                foreach (var component in Components)
                {
                    _logger?.RegisterComponentImpl(component);
                }
            }
        }

        /// <summary>
        /// Each name is stored once, but it is passed to the current logger on every call,
        /// duplicates included.
        /// </summary>
        public static void RegisterComponent(string component)
        {
            lock (Lock)
            {
                if (!Components.Contains(component))
                {
                    Components.Add(component);
                }

                _logger?.RegisterComponentImpl(component);
            }
        }

        public static void LogStatus(string component, ICategoryKey key, IStatusDetails details)
        {
            // Before UseLogger is called, statuses are dropped and are not replayed later.
            lock (Lock)
            {
                _logger?.LogStatusImpl(component, key, details);
            }
        }
    }
}
