/*
 * Carries the start and end positions from before and after an update as read-only nullable
 * values, so handlers can compare them; null means a position was not set.
 */
using System;

namespace Galroza.Data.Domain
{
    public class PositionsUpdatedEventArgs : EventArgs
    {
        public decimal? OldStartPosition { get; }
        public decimal? OldEndPosition { get; }
        public decimal? NewStartPosition { get; }
        public decimal? NewEndPosition { get; }

        public PositionsUpdatedEventArgs(decimal? oldStartPosition, decimal? oldEndPosition, decimal? newStartPosition, decimal? newEndPosition)
        {
            OldStartPosition = oldStartPosition;
            OldEndPosition = oldEndPosition;
            NewStartPosition = newStartPosition;
            NewEndPosition = newEndPosition;
        }
    }
}
