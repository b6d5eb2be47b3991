/*
 * Keeps a single Version in "latest_updated_version.txt" as its ToString text. Load gives null
 * when the file is missing, empty or unparseable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galroza.Util;

namespace Galroza.Config
{
    public static class ReleaseVersionIO
    {
        public static string GetFilename(string directory)
            => Path.Combine(directory, "latest_updated_version.txt");

        public static Version Load(string filename)
        {
            return File.Exists(filename)
                ? LoadInternal(filename)
                : null;
        }

        private static Version LoadInternal(string filename)
        {
            var rawText = File.ReadAllText(filename);

            if (rawText == "")
            {
                return null;
            }

            // Text that is not a valid version, such as "abc", yields null rather than an
            // exception.
            return Version.TryParse(rawText, out Version version)
                ? version
                : null;
        }

        public static Task<bool> Save(Version releaseVersion, string fileName)
        {
            return Retry.UntilNoException(() =>
            {
                // ToString writes a form that Version.TryParse in LoadInternal can read back.
                File.WriteAllText(fileName, releaseVersion.ToString());
                return true;
            }, RetryOptions.Default);
        }
    }
}
