/*
 * Carries one string of debug data as immutable event arguments.
 */
using System;

namespace Galroza.Services.ForceCell.Scx11
{
    public class DebugDataEventArgs : EventArgs
    {
        public string Data { get; }

        public DebugDataEventArgs(string data)
        {
            this.Data = data;
        }
    }
}
