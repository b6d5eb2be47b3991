/*
 * Queue message as decoded: Type selects the processor, and Value holds the payload.
 */
namespace Galroza.Services.DataSync.Queue
{
    public class Message
    {
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
