using System;
using Humanizer;

namespace Galroza.Util.Extensions
{
    public static class TimeExtensions
    {
        /// <summary>
        ///     The span, but no less than <paramref name="minimum" />.
        /// </summary>
        public static TimeSpan ClampMin(this TimeSpan span, TimeSpan minimum) => span < minimum ? minimum : span;

        /// <summary>
        ///     The span, but no more than <paramref name="maximum" />.
        /// </summary>
        public static TimeSpan ClampMax(this TimeSpan span, TimeSpan maximum) => span > maximum ? maximum : span;

        /// <summary>
        /// Tick division truncates toward zero: 10 ticks / 3 gives 3. A divisor of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public static TimeSpan DivideByInt(this TimeSpan span, int divisor) => TimeSpan.FromTicks(span.Ticks / divisor);

        public static TimeSpan MultiplyByInt(this TimeSpan span, int factor) => TimeSpan.FromTicks(span.Ticks * factor);

        /// <summary>
        /// Same as .Date: midnight of that day, with Kind kept.
        /// </summary>
        public static DateTime DateOnly(this DateTime dateTime) => dateTime.Date;

        /// <summary>
        ///     The time relative to now in words, e.g. "3 hours ago" or "yesterday".
        /// </summary>
        public static string ToRelativeString(this DateTime dateTime) => dateTime.Humanize(utcDate: dateTime.Kind == DateTimeKind.Utc);

        /// <summary>
        ///     Seconds as a clock time: "m:ss", or "h:mm:ss" from an hour up.
        /// </summary>
        public static string SecondsToTimeString(this int seconds)
        {
            var span = TimeSpan.FromSeconds(seconds);
            // The sign is taken from the input here, since Duration() below drops it.
            var sign = seconds < 0 ? "-" : "";
            // Examples: -75 gives "-1:15" and 3725 gives "1:02:05".
            span = span.Duration();
            // TotalHours rather than Hours, so a span of 25 hours shows as "25:00:00" and does not
            // wrap at a day.
            return span.TotalHours >= 1
                ? $"{sign}{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{sign}{span.Minutes}:{span.Seconds:00}";
        }

        /// <summary>
        ///     The date and time at which an assembly with an automatic version ("1.0.*") was built: the build number counts
        ///     days since 1 January 2000 and the revision counts two-second steps since local midnight.
        /// </summary>
        public static DateTime AutoVersionToDate(this Version version)
            => new DateTime(2000, 1, 1).AddDays(Math.Max(version.Build, 0)).AddSeconds(Math.Max(version.Revision, 0) * 2);
    }
}
