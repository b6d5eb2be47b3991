/*
 * Immutable event data for an alarm change: whether the alarm is raised, its reason and a code,
 * all set once in the constructor.
 */
using System;

namespace Galroza.Services.ForceCell.Scx11
{
    public class AlarmEventArgs : EventArgs
    {
        public bool IsRaised { get; }
        public AlarmReason Reason { get; }
        public string Code { get; }

        public AlarmEventArgs(bool isRaised, AlarmReason reason, string code)
        {
            this.IsRaised = isRaised;
            this.Reason = reason;
            this.Code = code;
        }
    }
}
