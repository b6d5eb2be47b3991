/*
 * Event contract for sending typed, categorized messages with details to the ops team.
 */
namespace Galroza.Services.OperationsNotification.Interfaces
{
    public delegate void NotifyHandler(MessageType messageType, MessageCategory category, string message, string details);

    public interface INotifyOpsTeam
    {
        event NotifyHandler Notify;
    }
}
