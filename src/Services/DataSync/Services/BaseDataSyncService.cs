/*
 * Builds the HTTP client service settings for the cloud Data Sync API. The Initializer derives an
 * API root URI and a machine id from a CloudConfig, and the service copies both, so every request
 * built on it is rooted at that URI and carries that machine id. Compression is off, and the
 * service adds no base path and no features.
 */
using Galroza.Services.DataSync.Setup;
using Google.Apis.Services;
using System;
using System.Collections.Generic;

namespace Galroza.Services.DataSync.Services
{
    /// <summary>
    /// A base class for our cloud services that include the machine id in the service name path
    /// <example>
    /// /api/machine/machine_id/rangeofmotion
    /// </example>
    /// </summary>
    public abstract class BaseDataSyncService : BaseClientService
    {
        public string MachineId { get; }

        protected BaseDataSyncService(Initializer initializer) : base(initializer)
        {
            MachineId = initializer.MachineId;
            BaseUri = initializer.BaseUri;
        }

        public override string BaseUri { get; }
        public override IList<string> Features => new string[0];
        public override string BasePath => @"";

        public class Initializer : BaseClientService.Initializer
        {
            public string MachineId { get; }
            public string BaseUri { get; }

            public Initializer(CloudConfig config, string machineId)
            {
                var uri = new Uri(config.AuthorizationUri);
                var port = uri.IsDefaultPort ? "" : ":" + uri.Port;
                var appTest = uri.AbsolutePath.Contains("app_test.php") ? "/app_test.php" : "";
                BaseUri = $"{uri.Scheme}://{uri.Host}{port}{appTest}/api";
                MachineId = machineId;
                GZipEnabled = false;
            }
        }
    }
}
