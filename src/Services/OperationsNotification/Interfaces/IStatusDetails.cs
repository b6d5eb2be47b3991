/*
 * Describes one status report by its text, time and message type. The enums list the message types
 * and the message categories, of which there is only Other.
 */
using System;

namespace Galroza.Services.OperationsNotification.Interfaces
{
    public interface IStatusDetails
    {
        string Status { get; }

        DateTime Time { get; }

        MessageType MessageType { get; }
    }

    public enum MessageType
    {
        Processing,
        Running,
        Failed,
        Complete,
        OpenProblem,
        RunningProcess,
        RunningProcessFailure,
        RunningProcessSuccess
    }

    public enum MessageCategory
    {
        Other
    }
}
