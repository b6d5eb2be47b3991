/*
 * Key of an ops-logging category, with a name and a persistence id.
 */
namespace Galroza.Services.OperationsNotification.Interfaces
{
    public interface ICategoryKey
    {
        string Name { get; }

        string PersistenceId { get; }
    }
}
