using System;

namespace Galroza.Util.Extensions
{
    /// <summary>
    ///     How often <see cref="EventHandlerExtensions.RaiseConditionally{TArgs,TSender}" /> may raise its event.
    ///     An instance keeps its own count, so each kind of fault is held to its own limit.
    /// </summary>
    public class ConditionallyNotifyOptions
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Null means no limit, and TryTakeNotification then returns true without locking or
        /// counting.
        /// </summary>
        private readonly int? _maxTimes;
        private readonly bool _countPerDay;
        private int _timesNotified;
        /// <summary>
        /// Only read when counting per day. It starts at its default value, so the first call
        /// starts a fresh count.
        /// </summary>
        private DateTime _countedDay;

        /// <summary>
        ///     No limit; the caller sets <see cref="AttemptAlert" /> and <see cref="ShowConsoleStackTrace" />.
        /// </summary>
        public ConditionallyNotifyOptions()
        {
        }

        /// <summary>
        ///     Raise the event for the first <paramref name="maxTimes" /> occurrences only.
        /// </summary>
        public ConditionallyNotifyOptions(int maxTimes)
        {
            // Never reset, so the limit covers the instance's whole life. Zero or less allows no
            // notification at all.
            _maxTimes = maxTimes;
            AttemptAlert = true;
        }

        /// <summary>
        /// A type without a case here leaves the limit off, but alerting is still turned on.
        /// </summary>
        public ConditionallyNotifyOptions(ConditionallyNotifyType type)
        {
            switch (type)
            {
                case ConditionallyNotifyType.OnlyUpTo10TimesPerDayForever:
                    _maxTimes = 10;
                    _countPerDay = true;
                    break;
            }

            AttemptAlert = true;
        }

        /// <summary>
        ///     Whether the listeners of the event are called (alerted) when a notification is allowed.
        /// </summary>
        public bool AttemptAlert { get; set; }

        /// <summary>
        ///     Whether an allowed notification is also written to the console with the exception's stack trace.
        /// </summary>
        public bool ShowConsoleStackTrace { get; set; }

        /// <summary>
        ///     Counts one occurrence at <paramref name="now" /> and tells whether it may be notified.
        /// </summary>
        internal bool TryTakeNotification(DateTime now)
        {
            if (_maxTimes == null)
            {
                return true;
            }

            // The lock keeps the check and the increment together, so threads reporting at once
            // cannot overrun the limit.
            lock (_lock)
            {
                // A new local calendar day (from now.Date) restarts the count at zero.
                if (_countPerDay && _countedDay != now.Date)
                {
                    _countedDay = now.Date;
                    _timesNotified = 0;
                }

                if (_timesNotified >= _maxTimes)
                {
                    return false;
                }

                _timesNotified++;
                return true;
            }
        }
    }
}
