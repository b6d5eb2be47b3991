/*
 * Gives two lazily made ops-logging components, one for sync work and one for queue notifications,
 * and passes each status update to OpsLogging under that component's name.
 */
using System;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.Logging
{
    public sealed class CloudLogging
    {
        private static readonly Lazy<CloudLogging> WorkLog = new Lazy<CloudLogging>(() => new CloudLogging("cloud-sync"));
        private static readonly Lazy<CloudLogging> QueueLog = new Lazy<CloudLogging>(() => new CloudLogging("cloud-notifications"));

        private string Component { get; }

        private CloudLogging(string component)
        {
            Component = component;
            // Registering at construction makes the component known to OpsLogging before its first
            // status is logged.
            OpsLogging.RegisterComponent(Component);
        }

        public static CloudLogging Work => WorkLog.Value;
        public static CloudLogging Queue => QueueLog.Value;

        public void SetStatus(ICategoryKey key, IStatusDetails details)
        {
            OpsLogging.LogStatus(Component, key, details);
        }
    }
}
