/*
 * Wraps an emergency-stop status for an event; unlike its siblings it does not derive from
 * EventArgs.
 */
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.Scx11
{
    public class EstopStatusEventArgs
    {
        public EstopStatusEventArgs(EstopStatus status)
        {
            Status = status;
        }

        public EstopStatus Status { get; }
    }
}
