/*
 * Loads and saves the runtime configuration as JSON, using up to three files beside each other:
 * the main file, a ".new" file and a ".backup" file. Load tries them in that order and returns the
 * first one that parses. Once a file has been read successfully, the other files are brought into
 * line with it. LoadInternal reports success or failure as a flag instead of throwing. Save
 * serializes the configuration and writes it straight to the file name the caller gives.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Config
{
    public static class ConfigJsonIO
    {
        public static string GetFilename(string directory)
            => Path.Combine(directory, "config.json");

        public static RuntimeConfiguration Load(string fileName)
        {
            // The ".new" file takes priority over the main file because it is checked first.
            var newFilename = fileName + ".new";
            if (File.Exists(newFilename))
            {
                var (loaded, presetConfig) = LoadInternal(newFilename);
                if (loaded)
                {
                    // The three names are handed to FileExtensions.Replace before the parsed
                    // configuration is returned.
                    FileExtensions.Replace(newFilename, fileName, fileName + ".backup");
                    return presetConfig;
                }

                // New file could not be loaded, delete it
                File.Delete(newFilename);
            }

            if (File.Exists(fileName))
            {
                var (loaded, presetConfig) = LoadInternal(fileName);
                if (loaded)
                {
                    return presetConfig;
                }
            }

            // This point is reached when the main file is missing, empty or not valid JSON.
            var backupFileName = fileName + ".backup";
            if (File.Exists(backupFileName))
            {
                var (backupLoaded, backupConfig) = LoadInternal(backupFileName);
                if (backupLoaded)
                {
                    // The backup is copied over the main file so the next load finds a readable
                    // main file.
                    File.Copy(backupFileName, fileName, overwrite: true);
                    return backupConfig;
                }
            }

            // Load reaches this only when none of the three files exists or parses.
            throw new ShouldNeverHappenException(
                "Config could NOT be loaded...even when trying from the 3 file approach.  Color me super befuddled!");
        }

        private static (bool Loaded, RuntimeConfiguration Config) LoadInternal(string fileName)
        {
            var configJson = File.ReadAllText(fileName);
            // An empty file counts as "not loaded", so Load moves on to the next file instead of
            // failing.
            if (configJson == "")
            {
                return (false, null); // Config wasn't loaded, but wasn't broken either.
            }

            try
            {
                var config = JsonConvert.DeserializeObject<RuntimeConfiguration>(configJson);
                return (true, config);
            }
            catch (JsonException)
            {
                return (false, null);
            }
        }

        public static Task<bool> Save(RuntimeConfiguration config, string fileName)
        {
            if (config == null)
            {
                return Task.FromResult(false);
            }

            // Serialization happens once, outside the retried write, so every retry writes the
            // same text.
            var newToken = JsonConvert.SerializeObject(config, Formatting.Indented);
            return Retry.UntilNoException(() =>
            {
                fileName.WriteAllTextFlushed(newToken);
                return true;
            }, RetryOptions.Default);
        }
    }
}
