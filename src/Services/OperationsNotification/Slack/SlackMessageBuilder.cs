/*
 * Builds Slack Block Kit content that reports a location's status. The first section links to the
 * location, gives its phone number and total open-problem count, and lists machine fields. Each
 * category then gets its own section, listing open problems and any status whose opening time
 * falls within a one-day window. A plain-text version carries only the location status string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Galroza.Config;
using Galroza.Model;
using Galroza.Services.OperationsNotification.Interfaces;
using Humanizer;
using SlackAPI;
using Text = SlackAPI.Text;

namespace Galroza.Services.OperationsNotification.Slack
{
    public static class SlackMessageBuilder
    {
        /// <summary>
        /// Returns a single section. Its main text comes from BuildLocationStatusString, and each
        /// (label, value) pair is rendered as a "*label*: value" markdown field.
        /// </summary>
        private static IEnumerable<IBlock> GenerateBlocksForLocation(int numProblems, Model.LocationData locationData,
            IMachineIdentification machineInfo)
        {
            var problemsText = BuildLocationStatusString(numProblems, locationData);
            var fields = new[]
            {
                ("Machine", machineInfo.MachineType.FullName()),
                ("Hardware", machineInfo.HardwareRevision.Name()),
                ("Update Channel", machineInfo.UpdateChannel),
                ("Software Version", Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "Could Not Detect Software Version")
            };

            return new IBlock[]
            {
                new SectionBlock
                {
                    text = new Text
                    {
                        type = "mrkdwn",
                        text = problemsText
                    },
                    fields = fields
                        .Select(tuple =>
                            new Text
                            {
                                type = "mrkdwn",
                                text = $"*{tuple.Item1}*: {tuple.Item2}"
                            }
                        )
                        .ToArray()
                }
            };
        }

        private static string BuildLocationStatusString(int numProblems, Model.LocationData locationData)
        {
            var status = StatusLine(numProblems);
            var locationUrl = $"https://portal.example/location/{locationData.Id}-{Slugify(locationData.Name)}/admin";
            var locationLabel = $"*{locationData.Name}* in {locationData.City}, {locationData.State}";
            var phoneNumber = locationData.Phone;

            // The pattern matches every non-digit, so only the digits are kept for the tel: link.
            // For example, "(12) 34-5" becomes "12345", while the link label still shows the
            // number as stored.
            var digitsOnlyPhoneRegex = new Regex("[^\\d]");
            var phoneUrlSlug = digitsOnlyPhoneRegex.Replace(phoneNumber, "");
            var phoneUrl = "tel:" + phoneUrlSlug;

            // Each link uses Slack's <target|label> markup, so the location name and the formatted
            // phone number are displayed in place of the raw URLs.
            return
                $"<{locationUrl}|{locationLabel}>\n" +
                $"Phone: <{phoneUrl}|{phoneNumber}>\n" +
                $"Status: {status}";
        }

        /// <summary>
        /// Only spaces are replaced and the text is lowercased, so "Main Street" becomes
        /// "main-street" and other punctuation is kept.
        /// </summary>
        private static string Slugify(string s)
        {
            return s.Replace(" ", "-").ToLowerInvariant();
        }

        /// <summary>
        /// Zero gives the check-mark line. Otherwise the count is shown with the noun pluralized by
        /// Pluralize, so 1 gives "1 open issue" and 3 gives "3 open issues".
        /// </summary>
        private static string StatusLine(int numProblems)
        {
            if (numProblems == 0)
            {
                return ":heavy_check_mark: All good in the hood";
            }

            return $":x: {numProblems} open {Pluralize(numProblems, "issue", "issues")}";
        }

        private static Text GenerateBlurbForCategory(string categoryName,
            IReadOnlyDictionary<ICategoryKey, SlackCategoryStatus> problems, TimeSpan lookThisFarBack)
        {
            // The headline counts only open problems, but the list below can also include statuses
            // that are not open problems, provided they opened within the lookback window.
            var nOfProblems = problems.Values.Count(status => status.MessageType == MessageType.OpenProblem);
            var newProblems = problems
                .Where(pair => ShouldIncludeInNewProblemsText(pair.Value, lookThisFarBack))
                .OrderBy(pair => pair.Value.MessageType)
                .ThenByDescending(pair => pair.Value.Time)
                .Select(pair => $"{WarningLabel(pair.Value)}*{pair.Key.Name}*: {DetailText(pair.Value)}")
                .ToArray();

            // When nothing qualifies, the window is humanized to a single unit capped at weeks, so
            // the one-day default reads "All good for at least 1 day".
            var second = newProblems.Any()
                ? "\n\n" + string.Join("\n\n", newProblems)
                : ": All good for at least " + lookThisFarBack.Humanize(1, null, Humanizer.Localisation.TimeUnit.Week,
                      Humanizer.Localisation.TimeUnit.Millisecond);

            return new Text
            {
                type = "mrkdwn",
                text = $"*{categoryName}*: {StatusLine(nOfProblems)}{second}"
            };
        }

        private static bool IsWithin(TimeSpan span, DateTime time1, DateTime time2)
        {
            // The comparison ignores which time is earlier and is strict, so times exactly one
            // span apart do not count as within it.
            return Math.Abs((time1 - time2).Ticks) < span.Ticks;
        }

        private static string Pluralize(int num, string singular, string plural)
        {
            return num == 1 ? singular : plural;
        }

        private static readonly TimeSpan LookBackForNewProblems = TimeSpan.FromDays(1);

        /// <summary>
        /// The location section comes first, followed by one section per category in the order that
        /// state.Categories enumerates.
        /// </summary>
        public static IBlock[] BuildStatusMessageBlocks(SlackState state, Model.LocationData locationData)
        {
            return GenerateBlocksForLocation(state.CountProblems(), locationData, state.MachineInfo)
                .Concat(state.Categories.Select(category => (IBlock)new SectionBlock
                {
                    text = GenerateBlurbForCategory(category.Key, category.Value, LookBackForNewProblems)
                }))
                .ToArray();
        }

        public static string BuildStatusMessageText(SlackState state, Model.LocationData locationData)
        {
            var totalProblems = state.CountProblems();
            var problemsText = BuildLocationStatusString(totalProblems, locationData);
            return problemsText;
        }

        /// <summary>
        /// An open problem is always included, whatever its age. Any other status is included only
        /// if its opening time lies within checkWithin of DateTime.Now, which is local time.
        /// </summary>
        internal static bool ShouldIncludeInNewProblemsText(IStatusDetails statusDetails, TimeSpan checkWithin) =>
            statusDetails.MessageType == MessageType.OpenProblem || IsWithin(checkWithin, statusDetails.Time, DateTime.Now);

        internal static string WarningLabel(IStatusDetails statusDetails) =>
            statusDetails.MessageType == MessageType.OpenProblem ? ":x: " : "";

        /// <summary>
        /// A status that is not an open problem shows its own text and then its timestamp. An open
        /// problem shows the timestamp first and then the text of MostRecentStatus, falling back to
        /// the opening status when none is set.
        /// </summary>
        internal static string DetailText(SlackCategoryStatus status) =>
            status.MessageType != MessageType.OpenProblem
                ? $"{status.Status} {TimestampText(status)}"
                : TimestampText(status) + " " + (status.MostRecentStatus ?? status).Status;

        /// <summary>
        /// Two times appear only for an open problem that has a most-recent status: when it opened
        /// and when it was last attempted. Every other case shows the opening time alone.
        /// </summary>
        internal static string TimestampText(SlackCategoryStatus status) =>
            status.MessageType == MessageType.OpenProblem && status.MostRecentStatus != null
                ? $"({FullTimeString(status.Time)} / Most Recent Attempt: {FullTimeString(status.MostRecentStatus.Time)})"
                : $"({FullTimeString(status.Time)})";

        internal static string FullTimeString(DateTime time)
        {
            // The date is month/day/two-digit year without padding, followed by 12-hour time with
            // an AM/PM designator. Both come from the current culture's formatting.
            return $"{time:M/d/yy} {time:h:mm tt}";
        }
    }
}
