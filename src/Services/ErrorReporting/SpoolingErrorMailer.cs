/*
 * Turns an error report into an indented JSON EmailContents file on disk. The file name comes from
 * the current local time. Both paths add diagnostics through EmailContentUtils.
 * SendEmailToDeveloper writes message_*.json using the entry assembly's version and can then
 * launch the mailer. The spool methods add a spooled_ prefix to the name and return the timestamp
 * text used in it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.ErrorReporting.Model;
using Galroza.Util;
using Newtonsoft.Json;

namespace Galroza.Services.ErrorReporting
{
    public class SpoolingErrorMailer : IErrorMailer, ISpoolingMailer
    {
        private readonly MachineOptions _options;
        public SpoolingErrorMailer(MachineOptions options)
        {
            _options = options;
        }
        public async Task SendEmailToDeveloper(string directory, string subjectLine, string bodyContent, bool runMailer = true)
        {
            var emailContents = new EmailContents
            {
                SubjectLine = subjectLine,
                Body = EmailContentUtils.BuildBodyContent(bodyContent, _options, Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0))
            };
            await WriteContentsToFile(directory, emailContents);
            if (runMailer) await MailerTools.RunMailer(CancellationToken.None).ConfigureAwait(false);
        }
        private static async Task<string> WriteContentsToFile(string directory, EmailContents contents, string prefix = "")
        {
            return await Retry.UntilNoException(() =>
            {
                var json = JsonConvert.SerializeObject(contents, Formatting.Indented);
                // Uses a 12-hour clock with hundredths and AM/PM, so 3:05:07.12 PM gives
                // 03_05_07_12_PM. A second write within the same hundredth of a second reuses the
                // name and overwrites the file.
                var dateTime = string.Format("{0:yyyy_MM_dd}_at_{0:hh_mm_ss_ff_tt}", DateTime.Now);
                var jsonFilename = prefix + "message_" + dateTime + ".json";
                File.WriteAllText(Path.Combine(directory, jsonFilename), json);
                return dateTime;
            }, RetryOptions.Default);
        }
        public async Task<string> SpoolEmailForDeveloper(string directory, string subjectLine, string bodyContent, Version version)
        {
            var emailContents = new EmailContents {SubjectLine = subjectLine, Body = EmailContentUtils.BuildBodyContent(bodyContent, _options, version)};
            return await WriteContentsToFile(directory, emailContents, "spooled_");
        }

        public Task<string> SpoolCrashLog(string directory, string stackTrace, Version appVersion)
        {
            return SpoolEmailForDeveloper(directory,
                "HELP!  An Error has occurred in the GALROZA software!",
                $"An unhandled exception occurred!\n\n{stackTrace}\n\nThe log is here: {{0}}", appVersion);
        }
    }

    public interface ISpoolingMailer
    {
        Task<string> SpoolEmailForDeveloper(string directory, string subjectLine, string bodyContent, Version version);
    }
}
