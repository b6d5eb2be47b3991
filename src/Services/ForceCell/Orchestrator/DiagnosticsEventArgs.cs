using System;
using System.Linq;

namespace Galroza.Services.ForceCell.Orchestrator
{
    /// <summary>
    /// Event args describing some sort of debug info that came from the MotorController.
    /// </summary>
    public class DiagnosticsEventArgs : EventArgs
    {
        /// <summary>
        /// The controller's debug log text, stored as given without checks.
        /// </summary>
        public string Message { get; }

        public DiagnosticsEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
