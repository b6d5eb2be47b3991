/*
 * Logs each step of a version check, checksum fetch and installer download twice: as an ETW event
 * and as a message to the operations notification handler. Each public [NonEvent] method turns
 * Version values into strings and calls a private [Event(n)] method with the same or a similar
 * name, which writes event n only when a listener has enabled the source. It then raises Notify
 * with a readable summary and details. The single instance is created on first use of Log.
 */
using System;
using System.Diagnostics.Tracing;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;

namespace Galroza.Updater
{
    /// <summary>
    /// Listeners find and enable the source by this name, so renaming it stops existing trace
    /// sessions from collecting these events.
    /// </summary>
    [EventSource(Name = "Galroza-DesktopApp-AutomaticUpdateEventSource")]
    public sealed class AutomaticUpdateEventSource : EventSource, INotifyOpsTeam
    {
        /// <summary>
        /// The constructor is private, so Log holds the only instance and each event is written
        /// through one source.
        /// </summary>
        AutomaticUpdateEventSource() { }
        /// <summary>
        /// Lazy creates the instance once on first access, using its default thread-safe mode.
        /// </summary>
        private static readonly Lazy<AutomaticUpdateEventSource> PrivateLog = new Lazy<AutomaticUpdateEventSource>(() => new AutomaticUpdateEventSource());
        public static AutomaticUpdateEventSource Log => PrivateLog.Value;

        [NonEvent]
        public void GetVersionStarting(string installerName)
        {
            GetVersionStart(installerName);
            // Notify is null when nothing has subscribed, so only the ETW event is written.
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Checking to see if there's a new version of: {installerName}", "");
        }

        [NonEvent]
        public void GetVersionFailed(string installerName, DownloadFailReason reason, string details = "")
        {
            GetVersionFailure(installerName, reason, details);
            Notify?.Invoke(MessageType.RunningProcessFailure, MessageCategory.Other, $"Version Check Failed: {reason}", details);
        }

        [NonEvent]
        public void GetVersionSucceeded(string installerName, Version remoteVersion)
        {
            // Passing remoteVersion.ToString() makes the compiler pick the private string
            // overload, event 3, rather than calling this method again. The checksum and download
            // methods below rely on the same overload split.
            GetVersionSucceeded(installerName, remoteVersion.ToString());
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Version Check Complete: Latest Version of {installerName} is {remoteVersion}", "");
        }

        [NonEvent]
        public void GetChecksumStarting(string installerName, Version version)
        {
            GetChecksumStart(installerName, version.ToString());
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Downloading Checksum for: {installerName}, Version: {version}", "");
        }

        [NonEvent]
        public void GetChecksumFailed(string installerName, Version version, DownloadFailReason failReason, string additionalDetails)
        {
            GetChecksumFailed(installerName, version.ToString(), failReason, additionalDetails);
            Notify?.Invoke(MessageType.RunningProcessFailure, MessageCategory.Other, $"Checksum Download for: {installerName} version: {version} failed!", $"Reason: {failReason}, Details: {additionalDetails}");
        }

        [NonEvent]
        public void GetChecksumSucceeded(string installerName, Version version, LengthAndChecksumDetails details)
        {
            GetChecksumSucceeded(installerName, version.ToString(), details.Length, details.Checksum);
            // The details text shows the expected length formatted by ToFileSize, together with
            // the checksum the file will be checked against.
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Checksum Downloaded for: {installerName} version: {version}", $"File is: {details.Length.ToFileSize()}, Checksum: {details.Checksum}");
        }

        [NonEvent]
        public void DownloadStarting(string installerName, Version version)
        {
            DownloadStarting(installerName, version.ToString());
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Starting to download installer for: {installerName} version: {version}", $"");
        }

        [NonEvent]
        public void DownloadFailed(string installerName, Version version, DownloadFailReason reason, string details)
        {
            DownloadFailed(installerName, version.ToString(), reason, details);
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Installer download for: {installerName} version: {version} failed!", $"Reason: {reason}, Additional Details: {details}");
        }

        [NonEvent]
        public void DownloadSucceeded(string installerName, Version version)
        {
            DownloadSucceeded(installerName, version.ToString());
            Notify?.Invoke(MessageType.RunningProcessSuccess, MessageCategory.Other, $"Installer Downloaded for: {installerName} version: {version}", $"");
        }

        [NonEvent]
        public void DownloadWipedFile(string installerName, Version version, long actualLength, long expectedLength)
        {
            DownloadWipedFile(installerName, version.ToString(),actualLength, expectedLength);
            // A wipe is logged only when the file on disk is longer than the expected length; the
            // details give both sizes in bytes.
            Notify?.Invoke(MessageType.RunningProcess, MessageCategory.Other, $"Reset/Truncated download for Installer for: {installerName} version: {version}", $"Reason: file had a size of: {actualLength} which is larger than {expectedLength}.");
        }

        /// <summary>
        /// Each event ID in the attribute must equal the ID passed to WriteEvent, and the
        /// parameters must be written in declared order. If they differ, ETW consumers decode the
        /// payload wrongly.
        /// </summary>
        [Event(1)]
        private void GetVersionStart(string installerName)
        {
            // When no session has enabled the source, IsEnabled returns false and WriteEvent, with
            // its argument packing, is skipped.
            if (IsEnabled())
                WriteEvent(1, installerName);
        }

        [Event(2)]
        private void GetVersionFailure(string installerName, DownloadFailReason reason, string details)
        {
            if (IsEnabled())
                WriteEvent(2, installerName, reason, details);
        }

        [Event(3)]
        private void GetVersionSucceeded(string installerName, string remoteVersion)
        {
            if (IsEnabled())
                WriteEvent(3, installerName, remoteVersion);
        }

        [Event(4)]
        private void GetChecksumStart(string installerName, string versionNumber)
        {
            if (IsEnabled())
                WriteEvent(4, installerName, versionNumber);
        }

        [Event(5)]
        private void GetChecksumSucceeded(string installerName, string version, long downloadLength, string checksum)
        {
            // The payload mixes strings and longs; their order must follow the method signature
            // for event 5 to decode.
            if (IsEnabled())
                WriteEvent(5, installerName, version, downloadLength, checksum);
        }

        [Event(6)]
        private void GetChecksumFailed(string installerName, string version, DownloadFailReason failReason, string details)
        {
            if (IsEnabled())
                WriteEvent(6, installerName, version, failReason, details);
        }

        [Event(7)]
        private void DownloadStarting(string installerName, string version)
        {
            if (IsEnabled())
                WriteEvent(7, installerName, version);
        }

        [Event(8)]
        private void DownloadFailed(string installerName, string version, DownloadFailReason reason, string details)
        {
            if (IsEnabled())
                WriteEvent(8, installerName, version, reason, details);
        }

        [Event(9)]
        private void DownloadSucceeded(string installerName, string version)
        {
            if (IsEnabled())
                WriteEvent(9, installerName, version);
        }

        [Event(10)]
        private void DownloadWipedFile(string installerName, string version, long actualLength, long expectedLength)
        {
            if (IsEnabled())
                WriteEvent(10, installerName, version, actualLength, expectedLength);
        }

        /// <summary>
        /// Subscribers receive a message type, a category, a summary and a details string for each
        /// public logging call.
        /// </summary>
        public event NotifyHandler Notify;
    }
}
