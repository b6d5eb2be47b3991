using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
    public class CombinedAutomaticUpdateTask
    {
        private readonly AutomaticUpdateService _appUpdater;

        public CombinedAutomaticUpdateTask(AutomaticUpdateService appUpdater)
        {
            _appUpdater = appUpdater;
        }

        public async Task Run(CancellationToken token)
        {
            // A token that is already cancelled skips the cycle.
            if (token.IsCancellationRequested)
                return;
            await _appUpdater.RunUpdateCycle(token);
        }
    }
}
