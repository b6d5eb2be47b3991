/*
 * Resolves and caches the directories the app writes to and runs from. The writable path is the
 * current directory for non-debug, non-UWP runs, and otherwise a Documents subfolder created on
 * first use. Each property builds its value once and keeps it in a static field.
 */
using System;
using System.IO;

namespace Galroza.Services.FilePaths
{
    public static class Paths
    {
        private static string _writablePath;
        private static string _applicationPath;
        private static string _uwpWritablePath;

        /// <summary>
        /// Because of the cache, a later change of the current directory does not change this
        /// value.
        /// </summary>
        public static string WritablePath => _writablePath ?? (_writablePath = BuildWritablePath());
        private static string BuildWritablePath() => !Capabilities.IsDebugBuild && !Capabilities.IsUwp ? Environment.CurrentDirectory : UwpWritablePath;
        public static string UwpWritablePath => _uwpWritablePath ?? (_uwpWritablePath = BuildUwpWritablePath());
        private static string BuildUwpWritablePath()
        {
            var res = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                , "GALROZA");

            if (!Directory.Exists(res))
            {
                Directory.CreateDirectory(res);
            }

            return res;
        }
        public static string ApplicationPath => _applicationPath ?? (_applicationPath = BuildApplicationPath());
        private static string BuildApplicationPath()
        {
            var app = AppDomain.CurrentDomain.BaseDirectory;

            // Drops one trailing backslash, so C:\App\ becomes C:\App.
            if (app.EndsWith("\\"))
            {
                return app.Substring(0,app.Length-1);
            }

            return app;

        }
    }
}
