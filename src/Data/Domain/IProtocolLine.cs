/*
 * A protocol type paired with an integer parameter for that protocol.
 */
namespace Galroza.Data.Domain
{
    public interface IProtocolLine
    {
        ProtocolType Protocol { get; }
        int ProtocolParameter { get; }
    }
}
