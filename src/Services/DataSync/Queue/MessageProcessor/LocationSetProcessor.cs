/*
 * Handles "LocationSet" messages by writing Value, parsed as an integer, into the shared
 * MachineOptions.LocationId. Any other type returns false, so the queue tries the next processor.
 */
using System.Threading.Tasks;
using Galroza.Config;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    public class LocationSetProcessor : IMessageProcessor
    {
        private readonly MachineOptions _options;

        public LocationSetProcessor(MachineOptions options)
        {
            _options = options;
        }

        public Task<bool> ProcessMessage(Message message)
        {
            switch (message.Type)
            {
                case "LocationSet":
                    // A null Value becomes 0, and non-numeric text throws.
                    _options.LocationId = System.Convert.ToInt32(message.Value);
                    return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }
    }
}
