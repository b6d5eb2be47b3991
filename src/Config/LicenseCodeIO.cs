/*
 * Stores the license code as plain text in "license.dat". Load returns null rather than throwing
 * when the file is missing or its content is unusable.
 */
using System.IO;
using System.Threading.Tasks;
using Galroza.Util;

namespace Galroza.Config
{
    public static class LicenseCodeIO
    {
        public static string GetFilename(string directory)
            => Path.Combine(directory, "license.dat");

        public static string Load(string filename)
        {
            return File.Exists(filename)
                ? LoadInternal(filename)
                : null;
        }

        private static string LoadInternal(string filename)
        {
            var rawText = File.ReadAllText(filename);

            // An empty file is read as "no license code", the same as a missing file.
            if (rawText == "")
            {
                return null;
            }

            // For example, a file holding "ABC\0DEF" is discarded and gives null.
            return rawText.Contains("\0") // Looking for a sign that this is binary - if so, drop it.
                ? null
                : rawText;
        }

        public static Task<bool> Save(string licenseCode, string fileName)
        {
            return Retry.UntilNoException(() =>
            {
                // The code is written as-is, with no check on its content.
                File.WriteAllText(fileName, licenseCode);
                return true;
            }, RetryOptions.Default);
        }
    }
}
