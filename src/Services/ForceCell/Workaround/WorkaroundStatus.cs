/*
 * Tracks one workaround run. It records its start time and allows up to three unpair attempts:
 * CanAttempt is true for counts 0, 1 and 2.
 */
using System;

namespace Galroza.Services.ForceCell.Workaround
{
    public class WorkaroundStatus
    {
        private const int MaxUnpairAttempts = 3;

        public WorkaroundStatus()
        {
            StartTime = DateTime.Now;
        }

        public DateTime StartTime { get; }

        public int UnpairAttempts { get; private set; } = 0;

        public void AddAttempt()
        {
            // The count is not checked against the cap here, so callers must test CanAttempt
            // first.
            UnpairAttempts += 1;
        }

        public bool CanAttempt => UnpairAttempts < MaxUnpairAttempts;
    }
}
