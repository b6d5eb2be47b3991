/*
 * Reacts to "SyncClientUpdated" messages by downloading fresh sync credentials and announcing
 * them. After the downloader stores the credentials, SyncCredentialsUpdated is raised with the
 * downloader's Credentials wrapped in CloudConfigEventArgs. Download or event failures are
 * reported through the base class and return false, so the queue keeps the message.
 */
using System;
using System.Threading.Tasks;
using Galroza.Services.DataSync.Exceptions;
using Galroza.Services.DataSync.Setup;
using Galroza.Util.Extensions;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    /// <summary>
    /// Event payload carrying the CloudConfig the downloader holds after a download.
    /// </summary>
    public class CloudConfigEventArgs : EventArgs
    {
        public CloudConfig Config { get; }

        public CloudConfigEventArgs(CloudConfig config)
        {
            Config = config;
        }
    }

    public class SyncClientCredentialsProcessor : NotifyingMessageProcessor
    {
        private readonly DataSyncCredentialsDownloader _downloader;

        public event EventHandler<CloudConfigEventArgs> SyncCredentialsUpdated;

        protected override string MessageDescription { get; } = "Sync Credentials Updated";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);

        public SyncClientCredentialsProcessor(DataSyncCredentialsDownloader downloader)
        {
            _downloader = downloader;
        }

        public override async Task<bool> ProcessMessage(Message message)
        {
            switch (message.Type)
            {
                case "SyncClientUpdated":
                {
                    try
                    {
                        await _downloader.DownloadAndStoreCredentials();

                        // Raised only after the download completed. An exception thrown by a
                        // subscriber also lands in the catch below.
                        SyncCredentialsUpdated.RaiseEvent(this, new CloudConfigEventArgs(_downloader.Credentials));

                        return true;
                    }
                    catch (Exception e)
                    {
                        NotifyFailedMessageProcessing(message, e);
                        return false;
                    }
                }
                default:
                    return false;
            }
        }
    }
}
