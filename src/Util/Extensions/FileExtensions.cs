using System.IO;

namespace Galroza.Util.Extensions
{
    public static class FileExtensions
    {
        /// <summary>
        ///     Puts <paramref name="source" /> in the place of <paramref name="destination" />, keeping the old destination
        ///     as <paramref name="backup" />. When there is no destination yet, the source is simply moved there.
        /// </summary>
        public static void Replace(string source, string destination, string backup)
        {
            if (File.Exists(destination))
            {
                // File.Replace needs an existing destination, hence the branch. Metadata that
                // cannot be carried over is ignored.
                File.Replace(source, destination, backup, ignoreMetadataErrors: true);
            }
            else
            {
                // No backup is written on this path, as there is no old file to keep.
                File.Move(source, destination);
            }
        }
    }
}
