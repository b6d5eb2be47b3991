/*
 * Checks how error mail and crash logs are spooled and later sent. SpoolingErrorMailer writes each
 * message as a JSON file into a spool folder. MailerTools.MailOutStragglingMessages hands files
 * left in the data folder to an external mailer executable. Each test instance works under its own
 * temp root. The "Paths" collection stops these tests from running in parallel with the other
 * classes in that collection, which also redirect paths through CloudMachine.UsePaths.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.ErrorReporting;
using Galroza.Services.ErrorReporting.Model;
using Newtonsoft.Json;
using Xunit;

namespace Galroza.Tests.Cloud
{
    [Collection("Paths")]
    public class ErrorReportingTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh GUID-named root
        /// and spooled files from different tests never mix.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "galroza-mail-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The crash-log body is checked against these values, for example "Machine GUID:
        /// machine-7".
        /// </summary>
        private readonly MachineOptions _options = new MachineOptions { MachineGuid = "machine-7", LocationId = 4, UpdateChannel = "stable" };

        /// <summary>
        /// Returns a subfolder of _root and creates it if needed; CreateDirectory does nothing when
        /// the folder already exists.
        /// </summary>
        private string Folder(string name)
        {
            var folder = Path.Combine(_root, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path. The loop
        /// climbs parent directories until relativePath exists below one of them, so the file must
        /// exist in some ancestor of the test source.
        /// </summary>
        private static string RepositoryFile(string relativePath, [CallerFilePath] string thisFile = "")
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(thisFile));
            while (!File.Exists(Path.Combine(directory.FullName, relativePath)))
            {
                directory = directory.Parent;
            }

            return Path.Combine(directory.FullName, relativePath);
        }

        [Fact]
        public async Task ErrorMailAndCrashLogsAreSpooledWithTheMachinesDetails()
        {
            var spool = Folder("spool");
            var mailer = new SpoolingErrorMailer(_options);

            // With runMailer false, the message stays on disk so the assertions below can read it
            // back.
            await mailer.SendEmailToDeveloper(spool, "GALROZA Interesting Activity: sync", "Got an exception", runMailer: false);
            // The returned stamp names the crash file spooled_message_{stamp}.json.
            var stamp = await mailer.SpoolCrashLog(spool, "NullReferenceException at Galroza.Startup", new Version(3, 1, 0, 0));

            // The crash file starts with "spooled_", so it does not match "message_*.json", and
            // Single confirms that exactly one mail file was written.
            var message = JsonConvert.DeserializeObject<EmailContents>(File.ReadAllText(Directory.GetFiles(spool, "message_*.json").Single()));
            Assert.Equal("GALROZA Interesting Activity: sync", message.SubjectLine);
            Assert.StartsWith("Got an exception", message.Body);
            // The machine details come after the caller's text, which is why the body is checked
            // with StartsWith and then Contains.
            Assert.Contains("Machine GUID: machine-7", message.Body);
            var crash = JsonConvert.DeserializeObject<EmailContents>(File.ReadAllText(Path.Combine(spool, $"spooled_message_{stamp}.json")));
            Assert.Contains("NullReferenceException at Galroza.Startup", crash.Body);
            Assert.Contains("GALROZA Software Version: 3.1.0.0", crash.Body);
        }

        [Fact]
        public async Task TheStragglerJobHandsLeftoverMessagesToTheMailer()
        {
            var program = Folder("program");
            var data = Folder("data");
            Directory.CreateDirectory(Path.Combine(program, "Mailer"));
            var mailerPath = Path.Combine(program, "Mailer", "Galroza.Mailer.exe");
            File.Copy(RepositoryFile(Path.Combine("stubs", "mailer", "Galroza.Mailer")), mailerPath);
            // Setting the user execute bit lets the copied stub run as a process on Unix.
            File.SetUnixFileMode(mailerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Program and data paths stay redirected until paths is disposed at the end of the
            // test.
            using var paths = CloudMachine.UsePaths(program, data);

            // Nothing is spooled yet, so no "sent" folder should appear.
            await MailerTools.MailOutStragglingMessages(CancellationToken.None);
            Assert.False(Directory.Exists(Path.Combine(data, "sent")));

            await new SpoolingErrorMailer(_options).SendEmailToDeveloper(data, "Left over", "From before a crash", runMailer: false);
            await MailerTools.MailOutStragglingMessages(CancellationToken.None);

            // The mailer runs outside the test, so the test polls until "sent" exists and no
            // message files are left in the data folder.
            await CloudMachine.Eventually(() => Directory.Exists(Path.Combine(data, "sent")) && !Directory.GetFiles(data, "message_*.json").Any());
            Assert.Single(Directory.GetFiles(Path.Combine(data, "sent"), "message_*.json"));
        }
    }
}
