/*
 * Entry state of the connection flow. After clearing failures and running source discovery, it
 * reconnects straight to a remembered source when a parser for that source is found. Otherwise it
 * falls back to the context's full device discovery.
 */
using System.Threading.Tasks;
using Galroza.Services.ForceCell.RememberedSource;
using static Galroza.Services.ForceCell.RememberedSource.SourceParserFinderService;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public sealed class StartingState : BaseState
    {
        private readonly IStartingStateCompatible _context;
        
        public StartingState(IStartingStateCompatible context)
        {
            _context = context;
            MainStatus = "Discovering GALROZA Hardware";
            SubStatus = "Searching for GALROZA Hardware devices to connect to.";
        }

        public override ConnectivityStatus Status { get; }

        public override async Task ApplyState()
        {
            _context.ClearFailures();
            await _context.SourceState.PerformDiscovery(_context.OpsLogger);
            var rememberedSource = _context.RememberedSource;
            if (rememberedSource != null)
            {
                // A null parser means no parser matched the remembered source, so flow drops to
                // DiscoverDevices just as when nothing is remembered.
                var rememberedSourceParser = DetermineRememberedSourceParser(rememberedSource, _context.ConnectorBuilderFunc);
                if (rememberedSourceParser != null)
                {
                    var parsed = rememberedSourceParser.ParseRememberedSource(rememberedSource);
                    await _context.ConnectToDevice(parsed);
                    return;
                }
            }

            await _context.DiscoverDevices();
        }
    }
}
