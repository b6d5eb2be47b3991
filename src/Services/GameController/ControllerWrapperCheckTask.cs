/*
 * Wraps one controller check as a cancellable unit of work. Run returns false without polling if
 * cancellation was already requested; otherwise it awaits one CheckState and returns true.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Services.GameController
{
    public class ControllerWrapperCheckTask
    {
        private readonly IControllerWrapperCheck _checker;

        public ControllerWrapperCheckTask(IControllerWrapperCheck checker)
        {
            _checker = checker;
        }

        public async Task<bool> Run(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return false;
            }

            // The token is checked only before this call, so a cancellation that arrives during
            // the check is not observed.
            await _checker.CheckState();
            
            return true;
        }
    }
}
