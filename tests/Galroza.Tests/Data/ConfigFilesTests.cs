/*
 * Tests how MachineConfigurationService handles config.json in a per-test temp directory that
 * Dispose deletes. It covers saving and loading with enums stored by name, promoting a
 * config.json.new while keeping the old file as .backup, and recovering from a broken file through
 * the backup or a fallback directory. It also covers loading the shipped config on first start.
 * The last test checks that LicenseCodeIO and ReleaseVersionIO return null for content they cannot
 * read.
 */
using System;
using System.IO;
using Galroza.Config;
using Galroza.Model;
using Galroza.Services.FilePaths;
using Galroza.Tests.Cloud;
using Galroza.Util.Exceptions;
using Xunit;

namespace Galroza.Tests.Data
{
    public class ConfigFilesTests : IDisposable
    {
        /// <summary>
        /// The directory is created when the instance is built, and its full path is kept for
        /// Dispose to delete.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galroza-config-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Builds a minimal configuration; LocationId 4 is checked after loading.
        /// </summary>
        private static RuntimeConfiguration Config(MachineType type, string guid) =>
            new RuntimeConfiguration { Options = new MachineOptions { MachineType = type, MachineGuid = guid, LocationId = 4 } };

        private string ConfigFile => Path.Combine(_dir, "config.json");

        [Fact]
        public void SavedConfigLoadsBackWithEnumsStoredByName()
        {
            Assert.True(MachineConfigurationService.SaveRuntimeConfig(Config(MachineType.Vertical, "g-1"), _dir).Result);
            // Saving null returns false, and the file from the first save stays in place for the
            // checks below.
            Assert.False(MachineConfigurationService.SaveRuntimeConfig(null, _dir).Result);

            // The enum is written as its name, not as a number.
            Assert.Contains("\"Vertical\"", File.ReadAllText(ConfigFile));
            var loaded = MachineConfigurationService.LoadConfiguration(_dir).Options;
            Assert.Equal((MachineType.Vertical, "g-1", 4), (loaded.MachineType, loaded.MachineGuid, loaded.LocationId));
        }

        [Fact]
        public void NewFileIsPromotedKeepingTheOldOneAsBackup()
        {
            MachineConfigurationService.SaveRuntimeConfig(Config(MachineType.Omni, "old"), _dir).Wait();
            // Saving into a subfolder and then moving the file gives a valid config.json.new next
            // to config.json.
            MachineConfigurationService.SaveRuntimeConfig(Config(MachineType.Omni, "new"), Directory.CreateDirectory(Path.Combine(_dir, "next")).FullName).Wait();
            File.Move(Path.Combine(_dir, "next", "config.json"), ConfigFile + ".new");

            // Loading promotes the .new file: it disappears, its content becomes config.json, and
            // the previous file becomes config.json.backup.
            Assert.Equal("new", MachineConfigurationService.LoadConfiguration(_dir).Options.MachineGuid);
            Assert.False(File.Exists(ConfigFile + ".new"));
            Assert.Contains("\"new\"", File.ReadAllText(ConfigFile));
            Assert.Contains("\"old\"", File.ReadAllText(ConfigFile + ".backup"));

            // A broken .new file is deleted and the current config stays in use.
            File.WriteAllText(ConfigFile + ".new", "{ broken");
            Assert.Equal("new", MachineConfigurationService.LoadConfiguration(_dir).Options.MachineGuid);
            Assert.False(File.Exists(ConfigFile + ".new"));
        }

        [Fact]
        public void BrokenConfigFallsBackToBackupThenToFallbackDirectory()
        {
            MachineConfigurationService.SaveRuntimeConfig(Config(MachineType.Core, "backup"), _dir).Wait();
            // The valid config becomes the backup and config.json is corrupted. Loading returns
            // the backup's content and writes it back to config.json.
            File.Move(ConfigFile, ConfigFile + ".backup");
            File.WriteAllText(ConfigFile, "{ broken");

            Assert.Equal("backup", MachineConfigurationService.LoadConfiguration(_dir).Options.MachineGuid);
            Assert.Contains("\"backup\"", File.ReadAllText(ConfigFile));

            var empty = Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName;
            // An empty config.json with no backup: the fallback directory supplies the config, and
            // without one loading throws ShouldNeverHappenException.
            File.WriteAllText(Path.Combine(empty, "config.json"), "");
            Assert.Equal("backup", MachineConfigurationService.LoadConfiguration(empty, fallbackDirectory: _dir).Options.MachineGuid);
            Assert.Throws<ShouldNeverHappenException>(() => MachineConfigurationService.LoadConfiguration(empty));
        }

        [Fact]
        public void FirstStartLoadsTheShippedConfigWithTheMachineTypeNotSet()
        {
            var application = Directory.CreateDirectory(Path.Combine(_dir, "application")).FullName;
            var writable = Directory.CreateDirectory(Path.Combine(_dir, "writable")).FullName;
            // The shipped config.json is copied from the test output folder into the application
            // path, and the writable path stays empty.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "config.json"), Path.Combine(application, "config.json"));

            using (CloudMachine.UsePaths(application, writable))
            {
                // The writable path is loaded first and the application path is the fallback, so
                // the shipped file is what gets read.
                var options = MachineConfigurationService.LoadConfiguration(Paths.WritablePath, Paths.ApplicationPath).Options;
                Assert.False(options.IsMachineTypeSet());
                Assert.False(options.IsMachineUnitSet());
            }
        }

        [Fact]
        public void LicenseCodeAndReleaseVersionFilesIgnoreUnreadableContent()
        {
            // No license file exists yet, so Load returns null; after Save, the saved code is read
            // back.
            var license = LicenseCodeIO.GetFilename(_dir);
            Assert.Null(LicenseCodeIO.Load(license));
            Assert.True(LicenseCodeIO.Save("ABCD-1234", license).Result);
            Assert.Equal("ABCD-1234", LicenseCodeIO.Load(license));
            // Text containing a NUL character is treated as unreadable and loads as null.
            File.WriteAllText(license, "AB\0CD");
            Assert.Null(LicenseCodeIO.Load(license));

            var release = ReleaseVersionIO.GetFilename(_dir);
            ReleaseVersionIO.Save(new Version(3, 2, 1), release).Wait();
            Assert.Equal(new Version(3, 2, 1), ReleaseVersionIO.Load(release));
            // Text that does not parse as a version loads as null rather than throwing.
            File.WriteAllText(release, "not a version");
            Assert.Null(ReleaseVersionIO.Load(release));
        }
    }
}
